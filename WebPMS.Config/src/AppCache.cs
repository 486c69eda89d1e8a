/*
 * Reads each enabled workspace's page XML into a list of clsPage objects and keeps that list in
 * ASP.NET application state, alongside helpers that judge a cached entry by a companion entry
 * stored under its key plus "_TIME". LoadAppCache calls LoadWorkspaceData, which calls
 * LoadPageInfoList once per selected workspace. LoadPageInfoList builds pages from the root's PAGE
 * nodes through GetPageInfo, then AddPagesList recurses through PAGE_GROUP nodes. Every page takes
 * its fallback values from the document root. All shared state lives in
 * HttpContext.Current.Application, so these methods need a current HTTP request, and most failures
 * are swallowed or sent to TextLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using WebPMS.Classes;
using System.Xml;
using System.Data.SqlClient;
using System.Data;

namespace WebPMS.Config
{
    /// <summary>
    /// This class contains application wide settings that are
    /// applicable to all multiple sites. Such as any meta data information
    /// used over all pages in sites.
    /// </summary>
    public static class AppCache
    {
        /// <summary>
        /// Holds the last value read by TimeoutDays; it is overwritten on every read of that
        /// property.
        /// </summary>
        private static int cacheTmplTimeout = 1;

        /// <summary>
        /// Reads ENABLE_CACHE_TMPL_TIMEOUT each time and turns 0 into 1, so a missing or zero
        /// setting yields 1; other values, negatives included, pass through unchanged.
        /// </summary>
        public static int TimeoutDays
        {
            get
            {
                cacheTmplTimeout = ShopConfig.Get("ENABLE_CACHE_TMPL_TIMEOUT").GetInt();
                if (cacheTmplTimeout == 0) cacheTmplTimeout = 1;
                return cacheTmplTimeout;
            }
        }

        /// <summary>
        /// True when either the value or its "_TIME" entry is absent; otherwise the stored time is
        /// parsed and compared with CustomTime.Set(). An unparsable stored time makes
        /// Convert.ToDateTime throw out of this method. Because the test is strict, a stored time
        /// equal to the comparison time is not expired.
        /// </summary>
        public static bool IsExpired(string globalKey)
        {
            if (HttpContext.Current.Application[globalKey] == null || HttpContext.Current.Application[globalKey + "_TIME"] == null)
                return true;
            else return Convert.ToDateTime(HttpContext.Current.Application[globalKey + "_TIME"].ToString()) < CustomTime.Set();
        }

        /// <summary>
        /// Same test as the overload above, but compares against the caller's time instead of
        /// CustomTime.Set().
        /// </summary>
        public static bool IsExpired(string globalKey, DateTime time)
        {
            if (HttpContext.Current.Application[globalKey] == null || HttpContext.Current.Application[globalKey + "_TIME"] == null)
                return true;
            else return Convert.ToDateTime(HttpContext.Current.Application[globalKey + "_TIME"].ToString()) < time;
        }

        /// <summary>
        /// Uses a strict "greater than" against CustomTime.Get(), so a stored time equal to that
        /// value counts as invalid; a missing entry is always invalid.
        /// </summary>
        public static bool IsValid(string globalKey)
        {
            if (HttpContext.Current.Application[globalKey] == null || HttpContext.Current.Application[globalKey + "_TIME"] == null)
                return false;

            return Convert.ToDateTime(HttpContext.Current.Application[globalKey + "_TIME"].ToString()) > CustomTime.Get();
        }

        /// <summary>
        /// Loads the workspace data to cache
        /// </summary>
        public static void LoadAppCache()
        {
            // Only workspace pages are loaded; the returned lists are discarded, and callers reach
            // them through application state.
            LoadWorkspaceData();
        }

        /// <summary>
        /// If the setting is null, Split throws and the outer catch ends the load with nothing
        /// cached.
        /// </summary>
        public static void LoadWorkspaceData()
        {
            try
            {
                string rws = ShopConfig.Get("ENABLE_WORKSPACES");
                string[] arr = rws.Split(',');
                foreach (string ws in arr)
                {
                    try
                    {
                        // An entry loads only if ",ID," appears in the upper-cased raw setting.
                        // For "A,B,C", "A" and "C" are skipped because ",A," and ",C," are not
                        // found, and only "B" loads; ",A,B,C," loads all three. With an empty
                        // setting the test is false, so the single empty entry is passed on.
                        if (!string.IsNullOrEmpty(rws) && rws.ToUpper().Trim().IndexOf("," + ws.ToUpper().Trim() + ",") < 0)
                        {
                            continue;
                        }
                    }
                    catch { }

                    // The id is upper-cased but not trimmed, so a space after a comma stays in the
                    // workspace id and in the cache key.
                    LoadPageInfoList(ws.ToUpper());
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds one page from its PAGE node. For DOC_TYPE, META_TYPE, HDR_SCRIPT, HTML_TOP,
        /// HTML_BOTTOM and BODY_SCRIPT it falls back to xnParent when the page's own node is absent
        /// or blank; both callers pass the document root. An exception is logged and the partly
        /// filled page is still returned.
        /// </summary>
        private static clsPage GetPageInfo(string workSpaceId, string folderName, XmlNode xnPage, XmlNode xnParent)
        {
            clsPage page = new clsPage();
            try
            {
                // Only a null node yields null; the page object created above is then discarded.
                if (xnPage == null) return null;

                page.FolderName = folderName;
                page.Name = XmlHelper.GetAttrValue(xnPage, "NAME");
                page.WorkSpaceId = workSpaceId;
                page.IsResponsive = XmlHelper.GetAttrValue(xnPage, "RESP").GetBoolean();
                page.Active = XmlHelper.GetAttrValue(xnPage, "ACTIVE").ToUpper();

                // When ENABLE_APPCACHE is empty, AppCache keeps whatever default clsPage gives it.
                if (!string.IsNullOrEmpty(ShopConfig.Get("ENABLE_APPCACHE")))
                {
                    if (ShopConfig.Get("ENABLE_APPCACHE").GetBoolean())
                        page.AppCache = XmlHelper.GetAttrValue(xnPage, "APPCACHE").GetBoolean();
                    else page.AppCache = false;
                }
                page.StartDate = XmlHelper.GetAttrValue(xnPage, "SDATE").ToUpper();

                page.EndDate = XmlHelper.GetAttrValue(xnPage, "EDATE").ToUpper();
                page.CssClass = XmlHelper.GetAttrValue(xnPage, "CLASS");
                page.CssStyle = XmlHelper.GetAttrValue(xnPage, "STYLE");
                page.ValidateSchema = XmlHelper.GetAttrValue(xnPage, "SCHEMA");

                if (xnPage.SelectSingleNode("TITLE") != null)
                    page.Title = xnPage.SelectSingleNode("TITLE").InnerText.Trim();

                if (xnPage.SelectSingleNode("GROUP") != null)
                    page.PageGroup = xnPage.SelectSingleNode("GROUP").InnerText.Trim();

                if (xnPage.SelectSingleNode("DESC") != null)
                    page.Desc = xnPage.SelectSingleNode("DESC").InnerText.Trim();

                if (xnPage.SelectSingleNode("DOC_TYPE") != null && xnPage.SelectSingleNode("DOC_TYPE").InnerText.Trim() != "")
                    page.DocType = xnPage.SelectSingleNode("DOC_TYPE").InnerText.Trim();
                else if (xnParent.SelectSingleNode("DOC_TYPE") != null && xnParent.SelectSingleNode("DOC_TYPE").InnerText.Trim() != "")
                    page.DocType = xnParent.SelectSingleNode("DOC_TYPE").InnerText.Trim();

                if (xnPage.SelectSingleNode("META_TYPE") != null && xnPage.SelectSingleNode("META_TYPE").InnerText.Trim() != "")
                    page.MetaType = xnPage.SelectSingleNode("META_TYPE").InnerText.Trim();
                else if (xnParent.SelectSingleNode("META_TYPE") != null && xnParent.SelectSingleNode("META_TYPE").InnerText.Trim() != "")
                    page.MetaType = xnParent.SelectSingleNode("META_TYPE").InnerText.Trim();


                if (xnPage.SelectSingleNode("META_TAGS") != null)
                {
                    try
                    {
                        // If an Add here throws, the remaining tags are dropped, but the page
                        // keeps the tags already added and the rest of the page still loads.
                        foreach (XmlNode xn in xnPage.SelectSingleNode("META_TAGS").ChildNodes)
                            page.MetaTags.Add(XmlHelper.GetAttrValue(xn, "KEY"), XmlHelper.GetAttrValue(xn, "VALUE"));
                    }
                    catch { }
                }

                if (xnPage.SelectSingleNode("HDR_SCRIPT") != null && xnPage.SelectSingleNode("HDR_SCRIPT").InnerText.Trim() != "")
                    page.HeaderScript = xnPage.SelectSingleNode("HDR_SCRIPT").InnerText.Trim();
                else if (xnParent.SelectSingleNode("HDR_SCRIPT") != null && xnParent.SelectSingleNode("HDR_SCRIPT").InnerText.Trim() != "")
                    page.HeaderScript = xnParent.SelectSingleNode("HDR_SCRIPT").InnerText.Trim();


                if (xnPage.SelectSingleNode("HTML_TOP") != null && xnPage.SelectSingleNode("HTML_TOP").InnerText.Trim() != "")
                    page.TopHtml = xnPage.SelectSingleNode("HTML_TOP").InnerText.Trim();
                else if (xnParent.SelectSingleNode("HTML_TOP") != null && xnParent.SelectSingleNode("HTML_TOP").InnerText.Trim() != "")
                    page.TopHtml = xnParent.SelectSingleNode("HTML_TOP").InnerText.Trim();

                if (xnPage.SelectSingleNode("HTML_BOTTOM") != null && xnPage.SelectSingleNode("HTML_BOTTOM").InnerText.Trim() != "")
                    page.BottomHtml = xnPage.SelectSingleNode("HTML_BOTTOM").InnerText.Trim();
                else if (xnParent.SelectSingleNode("HTML_BOTTOM") != null && xnParent.SelectSingleNode("HTML_BOTTOM").InnerText.Trim() != "")
                    page.BottomHtml = xnParent.SelectSingleNode("HTML_BOTTOM").InnerText.Trim();

                if (xnPage.SelectSingleNode("BODY_SCRIPT") != null && xnPage.SelectSingleNode("BODY_SCRIPT").InnerText.Trim() != "")
                    page.BodyScript = xnPage.SelectSingleNode("BODY_SCRIPT").InnerText.Trim();
                else if (xnParent.SelectSingleNode("BODY_SCRIPT") != null && xnParent.SelectSingleNode("BODY_SCRIPT").InnerText.Trim() != "")
                    page.BodyScript = xnParent.SelectSingleNode("BODY_SCRIPT").InnerText.Trim();


                // Default files are dropped only when ALLOWDEFAULT_CSS exists and its text does
                // not read as true; an absent node keeps them.
                page.AllowDefaultCSSfiles = true;
                if (xnPage.SelectSingleNode("ALLOWDEFAULT_CSS") != null && !xnPage.SelectSingleNode("ALLOWDEFAULT_CSS").InnerText.GetBoolean())
                    page.AllowDefaultCSSfiles = false;

                page.CssFiles = new List<string>();
                if (page.AllowDefaultCSSfiles)
                {
                    foreach (XmlNode xn in xnParent.SelectNodes("CSS/ITEM"))
                    {
                        // Leading dots are stripped first, then leading slashes, and a path
                        // starting with "asset" goes under DataUrl. For example, "./assets/a.css"
                        // becomes DataUrl + "assets/a.css", while "../css/b.css" becomes
                        // AssetUrl(workSpaceId) + "css/b.css".
                        string css = XmlHelper.GetAttrValue(xn, "PATH").Trim().TrimStart(new char[] { '.' }).TrimStart(new char[] { '/' });
                        if (css.ToLower().StartsWith("asset")) css = ShopConfig.DataUrl + css;
                        else css = ShopConfig.AssetUrl(workSpaceId) + css;
                        // Duplicates are compared as full URLs, so a file keeps the position of
                        // its first occurrence.
                        if (!page.CssFiles.Contains(css)) page.CssFiles.Add(css);
                    }
                }
                // Page files are appended after the root's defaults, so defaults load first; a
                // page file equal to a default is not added a second time.
                foreach (XmlNode xn in xnPage.SelectNodes("CSS/ITEM"))
                {
                    string css = XmlHelper.GetAttrValue(xn, "PATH").Trim().TrimStart(new char[] { '.' }).TrimStart(new char[] { '/' });
                    if (css.ToLower().StartsWith("asset")) css = ShopConfig.DataUrl + css;
                    else css = ShopConfig.AssetUrl(workSpaceId) + css;

                    if (!page.CssFiles.Contains(css)) page.CssFiles.Add(css);
                }

                try
                {
                    XmlNode xnCssLang = xnPage.SelectSingleNode("CSS_LANG");
                    if (xnCssLang != null && xnCssLang.InnerText != string.Empty)
                    {
                        string[] arrLangs = xnCssLang.InnerText.Split(new char[] { ',', ' ' });
                        foreach (string lang in arrLangs)
                        {
                            // Codes are split at commas and spaces, so "EN, DE" also selects CSS_EN
                            // and CSS_DE. A repeated code makes the dictionary Add throw, which ends
                            // language parsing for all the remaining codes.
                            if (string.IsNullOrEmpty(lang))
                            {
                                continue;
                            }
                            List<string> langCss = new List<string>();
                            foreach (XmlNode xn in xnPage.SelectNodes("CSS_" + lang + "/ITEM"))
                            {
                                string css = XmlHelper.GetAttrValue(xn, "PATH").Trim().TrimStart(new char[] { '.' }).TrimStart(new char[] { '/' });
                                if (css.ToLower().StartsWith("asset")) css = ShopConfig.DataUrl + css;
                                else css = ShopConfig.AssetUrl(workSpaceId) + css;

                                if (!langCss.Contains(css)) langCss.Add(css);
                            }
                            // A language whose items are all missing adds no entry, so callers
                            // cannot assume every listed code has a key.
                            if (langCss != null && langCss.Count > 0)
                                page.LangCssFiles.Add(lang, langCss);
                        }
                    }
                }
                catch { }

                // Works like the CSS handling above: optional root defaults, then page files, all
                // deduplicated by full URL.
                page.AllowDefaultJSfiles = true;
                if (xnPage.SelectSingleNode("ALLOWDEFAULT_JS") != null && !xnPage.SelectSingleNode("ALLOWDEFAULT_JS").InnerText.GetBoolean())
                    page.AllowDefaultJSfiles = false;
                page.JsFiles = new List<string>();
                if (page.AllowDefaultJSfiles)
                {
                    foreach (XmlNode xn in xnParent.SelectNodes("JS/ITEM"))
                    {
                        string js = XmlHelper.GetAttrValue(xn, "PATH").Trim().TrimStart(new char[] { '.' }).TrimStart(new char[] { '/' });
                        if (js.ToLower().StartsWith("asset")) js = ShopConfig.DataUrl + js;
                        else js = ShopConfig.AssetUrl(workSpaceId) + js;
                        if (!page.JsFiles.Contains(js)) page.JsFiles.Add(js);
                    }
                }
                foreach (XmlNode xn in xnPage.SelectNodes("JS/ITEM"))
                {
                    string js = XmlHelper.GetAttrValue(xn, "PATH").Trim().TrimStart(new char[] { '.' }).TrimStart(new char[] { '/' });
                    if (js.ToLower().StartsWith("asset")) js = ShopConfig.DataUrl + js;
                    else js = ShopConfig.AssetUrl(workSpaceId) + js;

                    if (!page.JsFiles.Contains(js)) page.JsFiles.Add(js);
                }

                try
                {
                    XmlNode xnJSLang = xnPage.SelectSingleNode("JS_LANG");
                    if (xnJSLang != null && xnJSLang.InnerText != string.Empty)
                    {
                        // Parsed by the same rules as CSS_LANG, including the comma-and-space
                        // split and the effect of a repeated code.
                        string[] arrLangs = xnJSLang.InnerText.Split(new char[] { ',', ' ' });
                        foreach (string lang in arrLangs)
                        {
                            if (string.IsNullOrEmpty(lang))
                            {
                                continue;
                            }
                            List<string> LangJS = new List<string>();
                            foreach (XmlNode xn in xnPage.SelectNodes("JS_" + lang + "/ITEM"))
                            {
                                string js = XmlHelper.GetAttrValue(xn, "PATH").Trim().TrimStart(new char[] { '.' }).TrimStart(new char[] { '/' });
                                if (js.ToLower().StartsWith("asset")) js = ShopConfig.DataUrl + js;
                                else js = ShopConfig.AssetUrl(workSpaceId) + js;

                                if (!LangJS.Contains(js)) LangJS.Add(js);
                            }
                            if (LangJS != null && LangJS.Count > 0)
                                page.LangJSFiles.Add(lang, LangJS);
                        }
                    }
                }
                catch { }


                page.PageAcessType = XmlHelper.GetNodeInnerText(xnPage, "TYPE").Trim();
                page.JSIncludeInBody = false;
                // The page can switch body placement on, but it cannot switch it off when the
                // root's JS node sets BODY to true, because the root check below runs whenever the
                // page's check is false.
                if (xnPage.SelectSingleNode("JS") != null && XmlHelper.GetAttrValue(xnPage.SelectSingleNode("JS"), "BODY").GetBoolean())
                    page.JSIncludeInBody = true;
                if (!page.JSIncludeInBody)
                {
                    if (xnParent.SelectSingleNode("JS") != null && XmlHelper.GetAttrValue(xnParent.SelectSingleNode("JS"), "BODY").GetBoolean())
                        page.JSIncludeInBody = true;
                }

                page.PageRoleAcess = XmlHelper.GetAttrValue(xnPage, "ACCESS_CTRL").Trim();
                page.EnableAjaxify = XmlHelper.GetAttrValue(xnPage, "ENABLEAJAXIFY").Trim().GetBoolean();
                page.PageRoleAcessLevel = XmlHelper.GetAttrValue(xnPage, "ACCESS_CHECK").Trim();
            }
            catch (Exception ex)
            {
                TextLog.Exception(workSpaceId, "Exception", "getpageinfo:: ex:" + ex.ToString());
            }

            return page;
        }

        /// <summary>
        /// Returns null when the file is missing, when no pages are found, or on any exception.
        /// Only a non-empty list replaces the cached entry, so an empty or failed reload leaves the
        /// previous list in application state.
        /// </summary>
        public static List<clsPage> LoadPageInfoList(string workSpaceId)
        {
            List<clsPage> clsPgInfo = new List<clsPage>();

            try
            {
                XmlDocument xdoc = new XmlDocument();
                if (!File.Exists(ShopConfig.Pages(workSpaceId))) return null;

                xdoc.Load(ShopConfig.Pages(workSpaceId));

                if (xdoc != null)
                {
                    // Only direct PAGE children of the root are read here; their folder name is
                    // empty.
                    XmlNodeList Xnl = xdoc.DocumentElement.SelectNodes("PAGE");
                    foreach (XmlNode xn in Xnl)
                    {
                        clsPgInfo.Add(GetPageInfo(workSpaceId, "", xn, xdoc.DocumentElement));
                    }

                    // Pages inside groups are appended after all root-level pages, depth first in
                    // document order.
                    AddPagesList(workSpaceId, xdoc.DocumentElement, ref clsPgInfo, xdoc.DocumentElement);

                    if (clsPgInfo != null && clsPgInfo.Count > 0)
                    {
                        try
                        {
                            // The list is swapped in under the application lock, and the lock is
                            // released in finally even if the assignment throws.
                            HttpContext.Current.Application.Lock();
                            HttpContext.Current.Application[workSpaceId + "_CACHE_PAGEINFO_LIST"] = clsPgInfo;
                        }
                        catch { }
                        finally { HttpContext.Current.Application.UnLock(); }

                        return clsPgInfo;
                    }
                }

            }
            catch (Exception ex)
            {
                TextLog.Exception(workSpaceId, "Exception", "LoadPageInfoList:: ex:" + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Each group's folder name is its own PATH, or its NAME when PATH is empty, with
        /// backslashes turned into slashes. A nested group does not prefix its parent's name, so a
        /// group NAME="b" inside PATH="a" gives "b", not "a/b".
        /// </summary>
        private static void AddPagesList(string workSpaceId, XmlNode xnParentFolder, ref List<clsPage> clsPgInfo, XmlNode xnRoot)
        {
            try
            {
                XmlNodeList xmlFolder = xnParentFolder.SelectNodes("PAGE_GROUP");
                foreach (XmlNode xn in xmlFolder)
                {
                    string sFolderName = XmlHelper.GetAttrValue(xn, "PATH");
                    if (string.IsNullOrEmpty(sFolderName)) sFolderName = XmlHelper.GetAttrValue(xn, "NAME");
                    sFolderName = sFolderName.Replace("\\", "/");
                    XmlNodeList Xnl = xn.SelectNodes("PAGE");
                    foreach (XmlNode xn1 in Xnl)
                    {
                        clsPgInfo.Add(GetPageInfo(workSpaceId, sFolderName, xn1, xnRoot));
                    }

                    // The recursion passes xnRoot on unchanged, so page fallbacks always come from
                    // the root and never from an enclosing group. An exception stops the walk, but
                    // pages already added stay in the list.
                    AddPagesList(workSpaceId, xn, ref clsPgInfo, xnRoot);
                }
            }
            catch
            {

            }
        }
    }
}
