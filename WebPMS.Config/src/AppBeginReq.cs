/*
 * Screens each incoming request and decides whether it should be rewritten to the shop's central
 * page. Begin checks the ws parameter against an allowed list and lets static files through
 * untouched. It then tests query-string and form values with HasSpecialCharacters, which returns
 * false when a value holds banned text or breaks a length limit. Results are left in the public
 * properties: IsValidReq, ErrorPage when configured, and, for dynamic pages not on an exclusion
 * list, UrlRewritePath built by GetRewritePath. Callers call Begin and then read these properties.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using WebPMS.Classes;

namespace WebPMS.Config
{
    public class AppBeginReq
    {
        public bool IsValidReq { get; set; }
        public bool HasRewrite { get; set; }
        public string ErrorPage { get; set; }
        public string UrlRewritePath { get; set; }

        /// <summary>
        /// These fields carry results from the parsing in Begin to the decisions in its finally
        /// block.
        /// </summary>
        private string urlPath = string.Empty;
        private string fileName = string.Empty;
        private string fileExtn = string.Empty;
        /// <summary>
        /// Starts true, so a request that leaves Begin before the extension check is treated as a
        /// static file and is never rewritten.
        /// </summary>
        private bool IsStaticFile = true;

        public void Begin(object source)
        {
            // Reset at the start of each call because callers read the properties after Begin
            // returns.
            IsValidReq = true;
            HasRewrite = false;

            try
            {
                if (HttpContext.Current.Request["ws"] != null && ConfigurationManager.AppSettings["ENABLE_WORKSPACES"] != null && ConfigurationManager.AppSettings["ENABLE_WORKSPACES"].ToString().Trim() != "")
                {

                    string wss = ConfigurationManager.AppSettings["ENABLE_WORKSPACES"].ToString().Trim();
                    // The setting is searched for ",<WS>,", so it needs a leading and a trailing
                    // comma. With ",A,B,", ws=b matches, but with "A,B" neither A nor B can match.
                    if (wss.ToUpper().Trim().IndexOf("," + HttpContext.Current.Request["ws"].ToString().ToUpper().Trim() + ",") < 0)
                    {
                        IsValidReq = false;
                        // Returning here still runs the finally block, which sets ErrorPage when
                        // one is configured.
                        return;
                    }
                }

                // The path is lower-cased and stripped of trailing slashes, so "/Shop/Page.ASPX/"
                // becomes "/shop/page.aspx" and the extension tests below ignore case.
                urlPath = HttpContext.Current.Request.Path.ToString().ToLower().TrimEnd('/');
                if (urlPath.IndexOf('?') > -1)
                    urlPath = urlPath.Substring(0, urlPath.IndexOf('?'));

                if (urlPath.IndexOf('/') > -1)
                    fileName = urlPath.Substring(urlPath.LastIndexOf('/') + 1);

                fileExtn = string.Empty;
                if (fileName.IndexOf('.') > -1)
                    fileExtn = fileName.Substring(fileName.LastIndexOf('.'));

                // Any extension other than .aspx or .ashx, such as .css or .png, marks a static
                // file: it is accepted without checks and without a rewrite. A path with no
                // extension counts as a page.
                if (!string.IsNullOrEmpty(fileExtn) && !fileExtn.Equals(".aspx") && !fileExtn.Equals(".ashx"))
                {
                    return;
                }

                IsStaticFile = false;

                System.Collections.Specialized.NameValueCollection qsValues = HttpContext.Current.Request.QueryString;
                if (HttpContext.Current.Request.QueryString.Count > 0)
                {
                    foreach (string qsKey in qsValues.AllKeys)
                    {
                        // HasSpecialCharacters returns true when a value is acceptable, so false
                        // here marks the request invalid, and the first bad key stops the loop.
                        if (!HasSpecialCharacters(qsKey, HttpContext.Current.Request.QueryString[qsKey].ToString(), false))
                        {
                            IsValidReq = false;
                            break;
                        }
                    }
                }
                else if (HttpContext.Current.Request.Url.ToString().IndexOf('?') > -1)
                {
                    // When QueryString parsed nothing but the URL still contains '?', the raw text
                    // after the first '?' is checked under the key "noqs", which has no special
                    // rules.
                    if (!HasSpecialCharacters("noqs", HttpContext.Current.Request.Url.ToString().Split('?').GetValue(1).ToString(), false))
                    {
                        IsValidReq = false;
                    }
                }

                if (IsValidReq)
                {
                    // Form values are checked unless URL_VALIDATE_POST is "N" in any case; a
                    // missing setting means they are checked.
                    if (ConfigurationManager.AppSettings["URL_VALIDATE_POST"] == null || ConfigurationManager.AppSettings["URL_VALIDATE_POST"].ToUpper() != "N")
                    {
                        System.Collections.Specialized.NameValueCollection ctrlValues = HttpContext.Current.Request.Form;
                        foreach (string ctrlKey in ctrlValues.AllKeys)
                        {
                            if (!HasSpecialCharacters(ctrlKey, ctrlValues[ctrlKey].ToString(), true))
                            {
                                IsValidReq = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception during the checks rejects the request.
                IsValidReq = false;
            }
            finally
            {
                if (!IsValidReq)
                {
                    // ErrorPage stays unset when URL_VALIDATE_ERRPG is empty or missing, even for
                    // an invalid request.
                    if (ConfigurationManager.AppSettings["URL_VALIDATE_ERRPG"] != null && ConfigurationManager.AppSettings["URL_VALIDATE_ERRPG"].ToString().Trim() != "")
                        ErrorPage = ConfigurationManager.AppSettings["URL_VALIDATE_ERRPG"].ToString().Trim();
                }
                else
                {
                    // Only valid .aspx or extensionless pages are rewritten; .ashx handlers and
                    // the named utility pages keep their own path.
                    if (!IsStaticFile && !fileExtn.Equals(".ashx") && (!fileName.Equals("pageapi.aspx") && !fileName.Equals("debug.aspx") && !fileName.Equals("refresh.aspx")
                        && !fileName.Equals("uploadfile.aspx") && !fileName.Equals("braratix.aspx") && !fileName.Equals("sessionsize.aspx")))
                    {
                        // Rewriting needs APPLY_URL_REWRITEPATH set to "Y" in any case and a
                        // non-empty ShopConfig.RewritePath.
                        if (ShopConfig.GetConfig("APPLY_URL_REWRITEPATH").ToUpper().Equals("Y") && !string.IsNullOrEmpty(ShopConfig.RewritePath))
                        {
                            UrlRewritePath = GetRewritePath(source as HttpApplication);
                            if (!string.IsNullOrEmpty(UrlRewritePath))
                            {
                                HasRewrite = true;
                            }
                            else
                            {
                                // An empty rewrite path, for example from too many path segments,
                                // leaves IsValidReq true but sets ErrorPage when one is
                                // configured.
                                if (ConfigurationManager.AppSettings["URL_VALIDATE_ERRPG"] != null && ConfigurationManager.AppSettings["URL_VALIDATE_ERRPG"].ToString().Trim() != "")
                                    ErrorPage = ConfigurationManager.AppSettings["URL_VALIDATE_ERRPG"].ToString().Trim();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the key/value pair is acceptable and false when the value contains
        /// banned text or breaks a length limit. Empty keys and empty values are always accepted.
        /// </summary>
        private bool HasSpecialCharacters(string key, string value, bool IsPost)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                return true;
            else
            {
                value = value.ToLower();
                string BannedChars = string.Empty;
                // Posted form data bans only angle brackets and their entity or escape forms,
                // while query values also ban double and single quotes.
                if (IsPost)
                    BannedChars = "<|&#60|&#x3C|&lt;|\\u003c|>|&#62|&#x3E|&gt;|\\u003e";
                else
                    BannedChars = "\"|&#34|&#x22|&quot;|\\u0022|'|&#39|&#x27|&apos;|\\u0027|<|&#60|&#x3C|&lt;|\\u003c|>|&#62|&#x3E|&gt;|\\u003e";

                // RESTRICT_SPECIAL_CHARS adds extra pipe-separated entries to either list.
                if (ShopConfig.GetConfig("RESTRICT_SPECIAL_CHARS") != string.Empty)
                    BannedChars += "|" + ShopConfig.GetConfig("RESTRICT_SPECIAL_CHARS");

                // The whole list is lower-cased to match the lower-cased value, so "&#x3C" also
                // catches "&#x3c".
                string[] listBanned = BannedChars.ToLower().Split('|');

                if (!string.IsNullOrEmpty(key))
                {
                    // For the search keys (srtit, sralbm, srart, search), the list is replaced by
                    // one without the single-quote entries, so apostrophes are allowed in search
                    // text. This replacement also drops any RESTRICT_SPECIAL_CHARS entries.
                    string searchKeys = ",srtit,sralbm,srart,search,";
                    if (searchKeys.IndexOf("," + key.ToLower() + ",") > -1)
                        listBanned = "\"|&#34|&#x22|&quot;|\\u0022|<|&#60|&#x3C|&lt;|\\u003c|>|&#62|&#x3E|&gt;|\\u003e".ToLower().Split('|');
                    // Keys listed in REQ_NOFILTER_KEYS skip the banned list entirely; the list is
                    // comma-separated and its outer commas are optional. The alert(/prompt( test
                    // and the length limits below still apply to these keys.
                    if (ConfigurationManager.AppSettings["REQ_NOFILTER_KEYS"] != null && ConfigurationManager.AppSettings["REQ_NOFILTER_KEYS"].ToString().Trim() != "")
                    {
                        searchKeys = "," + ConfigurationManager.AppSettings["REQ_NOFILTER_KEYS"].ToString().Trim().ToLower().TrimEnd(',').TrimStart(',') + ",";
                        if (searchKeys.IndexOf("," + key.ToLower() + ",") > -1)
                            listBanned = null;
                    }
                }

                if (listBanned != null && listBanned.Length > 0)
                {
                    foreach (string sChr in listBanned)
                    {
                        // Empty entries, such as one from a trailing '|' in
                        // RESTRICT_SPECIAL_CHARS, are skipped because every string contains "".
                        if (value.Contains(sChr) && !string.IsNullOrEmpty(sChr))
                            return false;
                    }
                }

                // Spaces are removed first, so "alert (1)" is caught as well.
                if (value.ToString().ToLower().Replace(" ", "").IndexOf("alert(") > -1)
                    return false;
                else if (value.ToString().ToLower().Replace(" ", "").IndexOf("prompt(") > -1)
                    return false;

                // Length limits apply to trimmed values. For example, pageno "123456" has 6
                // characters, over the limit of 5, and is rejected.
                switch (key.ToLower())
                {
                    case "ct":
                    case "ctype":
                    case "cattype":
                        if (value.Trim().Length > 10)
                            return false;
                        break;
                    case "psize":
                    case "pagesize":
                        if (value.Trim().Length > 3)
                            return false;
                        break;
                    case "pno":
                    case "pageno":
                        if (value.Trim().Length > 5)
                            return false;
                        break;
                }
                return true;
            }
        }

        /// <summary>
        /// Turns a friendly path into ShopConfig.RewritePath plus the original query and pg, ws, fn
        /// and lang parameters. It consumes path segments in order: optional workspace, optional
        /// language, folder, then page. It returns an empty string when the path has more segments
        /// than REWRITER_URL_MAX_TOKENS allows.
        /// </summary>
        private string GetRewritePath(HttpApplication app)
        {
            string qry = app.Context.Request.QueryString.ToString();
            string pth = app.Context.Request.Path;

            // Removes as many leading characters as REWRITE_REPLACE has, without comparing them; a
            // shorter path is left as it is.
            if (!(pth.Length < ShopConfig.GetConfig("REWRITE_REPLACE").Length))
                pth = app.Context.Request.Path.Substring(ShopConfig.GetConfig("REWRITE_REPLACE").Length);

            int nSlashCount = ShopConfig.GetConfig("REWRITER_URL_MAX_TOKENS").GetInt();
            if (nSlashCount > 0 && pth.IndexOf('/') > -1)
            {
                // For example, with a limit of 3, "/a/b/c/d" has 4 segments and is refused. A
                // limit of 0 or less turns the check off.
                if (pth.TrimStart('/').TrimEnd('/').Split('/').Length > nSlashCount)
                {
                    return string.Empty;
                }
            }

            string ws = ShopConfig.GetConfig("DEFAULT_WS");
            string lng = ShopConfig.GetConfig("DEFAULT_LANG");
            string fname = string.Empty;
            string pgname = string.Empty;
            if (ShopConfig.GetConfig("REWRITER_HAS_WS").GetBoolean())
            {
                // The first segment is taken as the workspace only when another '/' follows it.
                // "/shop/en/cat/item" gives ws "shop" and pth "en/cat/item", while "/shop" keeps
                // the default workspace.
                if (pth.TrimStart('/').IndexOf('/') > -1)
                {
                    ws = pth.TrimStart('/').Substring(0, pth.TrimStart('/').IndexOf('/'));
                    pth = pth.TrimStart('/').Substring(pth.TrimStart('/').IndexOf('/') + 1);
                }
                if (string.IsNullOrEmpty(ws))
                    ws = ShopConfig.GetConfig("DEFAULT_WS");
            }
            // Old Internet Explorer versions may be sent to a separate workspace, overriding the
            // one taken from the URL.
            ws = GetNonHtml5Workspace(ws);
            if (ShopConfig.GetConfig("REWRITER_HAS_LANG").GetBoolean())
            {
                if (pth.TrimStart('/').IndexOf('/') > -1)
                {
                    lng = pth.TrimStart('/').Substring(0, pth.TrimStart('/').IndexOf('/'));
                    // A segment of up to 3 characters is taken as the language and removed. A
                    // longer one stays in the path, and the default language is used.
                    if (lng.Length < 4)
                        pth = pth.TrimStart('/').Substring(pth.TrimStart('/').IndexOf('/') + 1);
                    else
                        lng = ShopConfig.GetConfig("DEFAULT_LANG");
                }
                if (string.IsNullOrEmpty(lng))
                    lng = ShopConfig.GetConfig("DEFAULT_LANG");
                // The language is translated through the LANG_CODE_<code> setting; an unknown code
                // becomes "0".
                lng = ShopConfig.Get("LANG_CODE_" + lng);
                if (string.IsNullOrEmpty(lng)) lng = "0";
            }

            if (pth.IndexOf('/') > -1)
            {
                // For example, "cat/item" gives pgname "item" and pth "cat", while "cat/" gives an
                // empty pgname and pth "cat".
                pgname = pth.Substring(pth.LastIndexOf('/') + 1).Trim();

                pth = pth.Substring(0, pth.LastIndexOf('/'));

                //For Empty File name /a/b/ or /a/b/default or /a/b/index
                if (string.IsNullOrEmpty(pgname) && (pth.Substring(pth.LastIndexOf('/') + 1).ToLower().Equals("index") || pth.Substring(pth.LastIndexOf('/') + 1).ToLower().Equals("default")))
                {
                    // With "cat/index/", pgname is empty and pth is "cat/index", so "index"
                    // becomes the page and pth becomes "cat".
                    pgname = pth.Substring(pth.LastIndexOf('/') + 1);
                    pth = pth.Substring(0, Math.Max(pth.LastIndexOf('/'), 0));
                }

                // An empty page left by a trailing slash, as in "cat/", becomes "default".
                if (string.IsNullOrEmpty(pgname))
                    pgname = "default";
            }
            else
            {
                if (!string.IsNullOrEmpty(pth))
                {
                    // A single segment without '/' is the page itself and leaves no folder.
                    pgname = pth;
                    pth = "";
                }
            }
            if (ShopConfig.GetConfig("REWRITER_HAS_FOLDER").GetBoolean())
            {
                if (!string.IsNullOrEmpty(pth))
                {
                    // With folders on, everything left before the page becomes fn, for example
                    // "a/b" for "a/b/item".
                    fname = pth.TrimEnd('/').TrimStart('/');
                }
            }

            // A URL that names only the workspace, with no folder, is treated as having no page.
            if (string.IsNullOrEmpty(fname) && pgname.ToLower().Trim().Equals(ws.ToLower().Trim())) pgname = "";
            // An empty page, or one named "default" with any extension, is replaced by
            // DEFAULT_PAGE_<WS>, and then by DEFAULT_FOLDER_PAGE if it is still empty. A "default"
            // page with no DEFAULT_PAGE_<WS> stays "default".
            if (string.IsNullOrEmpty(pgname) || System.IO.Path.GetFileNameWithoutExtension(pgname).ToLower().Equals("default"))
            {
                if (!string.IsNullOrEmpty(ShopConfig.GetConfig("DEFAULT_PAGE_" + ws.ToUpper()))) pgname = ShopConfig.GetConfig("DEFAULT_PAGE_" + ws.ToUpper());
                if (string.IsNullOrEmpty(pgname) && !string.IsNullOrEmpty(ShopConfig.GetConfig("DEFAULT_FOLDER_PAGE"))) pgname = ShopConfig.GetConfig("DEFAULT_FOLDER_PAGE");
            }

            string path = ShopConfig.RewritePath;
            if (!string.IsNullOrEmpty(qry)) path += "?" + qry;

            // pg and ws are always set; fn and lang are set only when they are non-empty.
            path = ReqUrl.RemoveAddUrlQueryParam(path, "pg", pgname);
            path = ReqUrl.RemoveAddUrlQueryParam(path, "ws", ws);
            if (!string.IsNullOrEmpty(fname)) path = ReqUrl.RemoveAddUrlQueryParam(path, "fn", fname);
            if (!string.IsNullOrEmpty(lng)) path = ReqUrl.RemoveAddUrlQueryParam(path, "lang", lng);

            return path;
        }

        /// <summary>
        /// Returns NON_HTML5_WS instead of ws when it is configured and the browser reports
        /// Internet Explorer with a major version below 10. Otherwise, or on any error, ws is
        /// returned unchanged.
        /// </summary>
        public static string GetNonHtml5Workspace(string ws)
        {
            try
            {
                if (ShopConfig.Get("NON_HTML5_WS") != "")
                {
                    System.Web.HttpBrowserCapabilities browser = HttpContext.Current.Request.Browser;
                    // The browser name is matched by substring: "ie" or "explorer" in lower case.
                    if (browser.MajorVersion < 10 && (browser.Browser.ToLower().IndexOf("ie") > -1 ||
                        browser.Browser.ToLower().IndexOf("explorer") > -1))
                    {
                        ws = ShopConfig.Get("NON_HTML5_WS");
                    }
                    browser = null;
                }
            }
            catch { }
            return ws;
        }

        /// <summary>
        /// Works like GetRewritePath but on the list of non-empty segments, advancing nSegment as
        /// the workspace, language and page are taken. It has no segment limit and no switch to the
        /// NON_HTML5_WS workspace.
        /// </summary>
        private string GetRewritePath_Backup(HttpApplication app)
        {
            string qry = app.Context.Request.QueryString.ToString();
            string pth = app.Context.Request.Path;

            if (!(pth.Length < ShopConfig.GetConfig("REWRITE_REPLACE").Length))
                pth = app.Context.Request.Path.Substring(ShopConfig.GetConfig("REWRITE_REPLACE").Length);

            string[] pathsegments = pth.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            string ws = ShopConfig.GetConfig("DEFAULT_WS");
            string lng = ShopConfig.GetConfig("DEFAULT_LANG");
            string fname = string.Empty;
            string pgname = string.Empty;
            int nSegment = 0;
            if (ShopConfig.GetConfig("REWRITER_HAS_WS").GetBoolean())
            {
                if (pathsegments.Length > nSegment)
                {
                    ws = pathsegments[nSegment];
                    nSegment++;
                }
            }
            if (ShopConfig.GetConfig("REWRITER_HAS_LANG").GetBoolean())
            {
                // Here the language segment is upper-cased before the LANG_CODE_ lookup, and the
                // default language is left untranslated when no segment qualifies.
                if (pathsegments.Length > nSegment && pathsegments[nSegment].Length < 4)
                {
                    lng = pathsegments[nSegment].ToUpper();
                    lng = ShopConfig.Get("LANG_CODE_" + lng);
                    if (string.IsNullOrEmpty(lng)) lng = "0";
                    nSegment++;
                }
            }
            if (ShopConfig.GetConfig("REWRITER_HAS_FOLDER").GetBoolean())
            {
                fname = string.Empty;
                // Every segment between the ones already consumed and the last becomes the folder,
                // for example "a/b" for segments a, b, item; the last segment is the page.
                for (int i = nSegment; i < pathsegments.Length - 1; i++)
                {
                    fname += pathsegments[i] + "/";
                    nSegment++;
                }
                fname = fname.TrimEnd('/');

                if (pathsegments.Length > nSegment)
                {
                    pgname = pathsegments[pathsegments.Length - 1];
                    nSegment++;
                }

                if (string.IsNullOrEmpty(fname))
                {
                    // Without a folder in the URL, DEFAULT_FOLDER_<WS> supplies one if it is
                    // configured.
                    if (!string.IsNullOrEmpty(ShopConfig.GetConfig("DEFAULT_FOLDER_" + ws.ToUpper()))) fname = ShopConfig.GetConfig("DEFAULT_FOLDER_" + ws.ToUpper());
                }
            }
            else
            {
                if (pathsegments.Length > nSegment)
                {
                    pgname = pathsegments[nSegment];
                    nSegment++;
                }

                if (string.IsNullOrEmpty(pgname) && ShopConfig.GetConfig("REWRITER_HAS_FOLDER").GetBoolean() && !string.IsNullOrEmpty(fname))
                {
                    pgname = fname;
                    fname = string.Empty;
                }
            }
            if (string.IsNullOrEmpty(pgname) || System.IO.Path.GetFileNameWithoutExtension(pgname).ToLower().Equals("default"))
            {
                if (!string.IsNullOrEmpty(ShopConfig.GetConfig("DEFAULT_PAGE_" + ws.ToUpper()))) pgname = ShopConfig.GetConfig("DEFAULT_PAGE_" + ws.ToUpper());
            }

            string path = ShopConfig.RewritePath;
            if (!string.IsNullOrEmpty(qry)) path += "?" + qry;

            path = ReqUrl.RemoveAddUrlQueryParam(path, "pg", pgname);
            path = ReqUrl.RemoveAddUrlQueryParam(path, "ws", ws);
            if (!string.IsNullOrEmpty(fname)) path = ReqUrl.RemoveAddUrlQueryParam(path, "fn", fname);
            if (!string.IsNullOrEmpty(lng)) path = ReqUrl.RemoveAddUrlQueryParam(path, "lang", lng);

            return path;
        }

    }
}
