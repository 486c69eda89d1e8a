/*
 * Reads request parameters and per-workspace values kept in session state, and rewrites URL query
 * strings. Session keys are the workspace id plus a fixed suffix, so one workspace's values are
 * not seen by another. StoreQueryParamsInSession writes the dictionary that
 * GetQueryParamFromSession and GetQueryParamsFromSession read. The string-based query helpers
 * split at the first "?", then on "&" and "=", compare names case-insensitively and neither encode
 * nor decode values; RemoveAddUrlQueryParamNew instead parses with Uri and HttpUtility.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using WebPMS.Classes;

namespace WebPMS.Config
{
    public class ReqUrl
    {
        public static string FromSession(string workSpaceId)
        {
            // The stored value is trimmed; a missing entry gives an empty string.
            return HttpContext.Current.Session[workSpaceId + "_URL_CURRENT_PAGE"] != null ? HttpContext.Current.Session[workSpaceId + "_URL_CURRENT_PAGE"].ToString().Trim() : "";
        }

        public static string ReferrerFromSession(string workSpaceId)
        {
            // Falls back to the current page URL when no referrer was stored.
            return HttpContext.Current.Session[workSpaceId + "_REFURL_CURRENT_PAGE"] != null ? HttpContext.Current.Session[workSpaceId + "_REFURL_CURRENT_PAGE"].ToString().Trim() : FromSession(workSpaceId);
        }

        public static string CurrentPage(string workSpaceId)
        {
            return HttpContext.Current.Session[workSpaceId + "_PAGE_CURRENT"] != null ? HttpContext.Current.Session[workSpaceId + "_PAGE_CURRENT"].ToString() : "";
        }

        public static string CurrentFolder(string workSpaceId)
        {
            return HttpContext.Current.Session[workSpaceId + "_PAGE_FOLDER"] != null ? HttpContext.Current.Session[workSpaceId + "_PAGE_FOLDER"].ToString() : "";
        }

        public static string GetWorkspace()
        {
            string sWorkspaceId = string.Empty;
            try
            {
                // Also returns empty when the session is unavailable and reading it throws.
                if (HttpContext.Current.Session["WORKSPACE_CURR"] != null)
                    return HttpContext.Current.Session["WORKSPACE_CURR"].ToString();
            }
            catch { }

            return sWorkspaceId;
        }

        public static string QueryString(string key)
        {
            // The request indexer searches query string, form, cookies and server variables in
            // that order, so a form or cookie value is returned when the query string lacks the
            // key.
            if (HttpContext.Current.Request[key] != null && !string.IsNullOrEmpty(HttpContext.Current.Request[key].ToString()))
            {
                return HttpContext.Current.Request[key].ToString().Trim();
            }
            else return string.Empty;
        }

        public static string QueryString(string key, bool bUrlDecode)
        {
            if (HttpContext.Current.Request[key] != null && !string.IsNullOrEmpty(HttpContext.Current.Request[key].ToString()))
            {
                // Decoding is applied to the trimmed value as the request indexer returns it.
                if(bUrlDecode)
                return System.Web.HttpUtility.UrlDecode(HttpContext.Current.Request[key].ToString().Trim());
                else 
                    return HttpContext.Current.Request[key].ToString().Trim();
            }
            else return string.Empty;
        }

        public static string ReplaceWithUrlQueryParams(string url)
        {
            try
            {
                NameValueCollection qs = HttpContext.Current.Request.QueryString;
                if (qs.Count > 0)
                {
                    foreach (string sKey in qs.AllKeys)
                    {
                        // A placeholder is the upper-cased key between exclamation marks, e.g.
                        // ?cat=7 fills !CAT! with 7; replacement is case-sensitive, so !cat!
                        // stays.
                        if (!string.IsNullOrEmpty(sKey) && url.IndexOf("!" + sKey.ToUpper() + "!") != -1)
                            url = url.Replace("!" + sKey.ToUpper() + "!", HttpContext.Current.Request.QueryString[sKey].ToString());
                    }
                }

                // These run after the request values, so a supplied ct, cat or cid fills its
                // placeholder first and only leftovers are blanked; !OPSPID! and !APPID! come from
                // ShopConfig.
                if (url.IndexOf("!CT!") > -1) url = url.Replace("!CT!", "");
                if (url.IndexOf("!CAT!") > -1) url = url.Replace("!CAT!", "");
                if (url.IndexOf("!CID!") > -1) url = url.Replace("!CID!", "");
                if (url.IndexOf("!OPSPID!") > -1) url = url.Replace("!OPSPID!", ShopConfig.OPSPID);
                if (url.IndexOf("!APPID!") > -1) url = url.Replace("!APPID!", ShopConfig.AppID);
            }
            catch { }

            // On failure the url keeps the replacements made so far.
            return url;
        }

        public static string GetCurrentRequestUrl()
        {
            return GetCurrentRequestUrl("");
        }

        public static string GetCurrentRequestUrl(string currentUrl)
        {
            //To check the URL rewrite is enabled.
            if (string.IsNullOrEmpty(currentUrl))
            {
                // With URL rewriting the page comes from session instead of Request.Url; the
                // request query string is re-appended and the paging parameter pg removed.
                if (ShopConfig.Get("APPLY_URLREWRITE").GetBoolean())
                {
                    currentUrl = CurrentPage(GetWorkspace());
                    if (HttpContext.Current.Request.QueryString.Count > 0)
                    {
                        currentUrl = currentUrl.TrimEnd('?') + "?" + HttpContext.Current.Request.QueryString.ToString();
                        currentUrl = Tools.RemoveUrlQueryParam(currentUrl, "pg");
                    }
                }
                else currentUrl = HttpContext.Current.Request.Url.ToString();
            }

            // IP_LIST names keys; for each key, IP_LIST_<key> is text to find in the URL and
            // IP_LIST_<key>_REPLACE is its replacement.
            string[] listedIP = Tools.GetConfig("IP_LIST").ToUpper().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (listedIP.Length > 0)
            {
                string qrystring = string.Empty;

                // The query is split off at the first "?" when it is not at position 0, so only
                // the part before it is lower-cased and rewritten; the query is appended back
                // unchanged.
                if (currentUrl.IndexOf('?') > 0)
                {
                    qrystring = currentUrl.Substring(currentUrl.IndexOf('?'));
                    currentUrl = currentUrl.Substring(0, currentUrl.IndexOf('?')).ToLower();
                }

                foreach (string sKey in listedIP)
                {
                    if (currentUrl.ToLower().IndexOf(Tools.GetConfig("IP_LIST_" + sKey).ToLower()) >= 0 &&
                        Tools.GetConfig("IP_LIST_" + sKey + "_REPLACE").Length > 0)
                    {
                        currentUrl = currentUrl.ToLower().Replace(Tools.GetConfig("IP_LIST_" + sKey).ToLower(), Tools.GetConfig("IP_LIST_" + sKey + "_REPLACE").ToLower());
                        // Only the first matching key applies.
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(qrystring))
                    currentUrl += qrystring;
            }

            // A remote request over TLS whose URL says http is rewritten to https, using
            // HTTPS_PORT when it is set above zero.
            if (!HttpContext.Current.Request.IsLocal && HttpContext.Current.Request.IsSecureConnection && currentUrl.ToLower().StartsWith("http://"))
            {
                UriBuilder httpUri = new UriBuilder(currentUrl);
                httpUri.Scheme = "https";
                if (ShopConfig.Get("HTTPS_PORT").GetInt() > 0)
                    httpUri.Port = ShopConfig.Get("HTTPS_PORT").GetInt();
                else if (httpUri.Port == 80)
                    httpUri.Port = -1;
                currentUrl = httpUri.ToString();
            }

            return currentUrl;
        }

        public static string GetSafeRawUrl()
        {
            return GetSafeRawUrl(HttpContext.Current.Request.RawUrl);
        }

        /// <summary>
        /// Drops double and single quotes and percent-encodes &lt;, &gt; and &amp;, so a=1&amp;b=2
        /// becomes a=1%26b=2.
        /// </summary>
        public static string GetSafeRawUrl(string url)
        {
            string sUrl = url;
            sUrl = sUrl.Replace("\"", string.Empty);
            sUrl = sUrl.Replace("<", "%3C");
            sUrl = sUrl.Replace(">", "%3E");
            sUrl = sUrl.Replace("&", "%26");
            return sUrl.Replace("'", string.Empty);
        }

        public static string RemoveAddUrlQueryParamNew(string sUrl, string qryParam, string qryValue)
        {
            // Needs an absolute URL; Uri throws for a relative one.
            Uri myUri = new Uri(sUrl);
            NameValueCollection qsel = System.Web.HttpUtility.ParseQueryString(myUri.Query);

            List<string> items = new List<string>();

            foreach (string name in qsel.AllKeys)
            {
                // Every existing occurrence of the parameter is dropped, matched
                // case-insensitively, before the new value is appended once at the end.
                if (string.Equals(name, qryParam, StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] values = qsel.GetValues(name);

                foreach (string val in values)
                {
                    // Names and values are encoded again, since ParseQueryString returned them
                    // decoded.
                    items.Add(string.Format("{0}={1}", System.Web.HttpUtility.UrlEncode(name), System.Web.HttpUtility.UrlEncode(val)));
                }
            }

            items.Add(string.Format("{0}={1}", System.Web.HttpUtility.UrlEncode(qryParam), System.Web.HttpUtility.UrlEncode(qryValue)));
            string[] qrystring = items.ToArray();
            items.Clear();
            items = null;

            return myUri.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", qrystring);

        }

        public static string RemoveAddUrlQueryParam(string sUrl, string qryParam, string qryValue)
        {
            if (sUrl.IndexOf('?') > -1)
            {
                string s = "";
                string urlQuery = sUrl.Substring(sUrl.IndexOf('?') + 1);
                if (urlQuery.IndexOf("&") > -1)
                {
                    // If the name occurs nowhere in the query, even as a substring, the query is
                    // kept whole; otherwise each segment is checked by exact name.
                    if (urlQuery.ToLower().IndexOf(qryParam.ToLower()) > -1)
                    {
                        foreach (string sVal in urlQuery.Split(new char[] { '&' }))
                        {
                            // Segments without "=" are kept; segments whose trimmed, lower-cased
                            // name equals the parameter are left out.
                            if (sVal.IndexOf("=") == -1)
                                s += (sVal + "&");
                            else if (sVal.Split(new char[] { '=' }).GetValue(0).ToString().ToLower().Trim() != qryParam.ToLower())
                                s += (sVal + "&");
                        }
                    }
                    else
                    {
                        s = urlQuery;
                    }
                }
                else
                {
                    // A lone segment is kept only when it has "=" and another name, so a single
                    // flag without "=" is dropped.
                    if (urlQuery.IndexOf("=") > -1)
                    {
                        if (urlQuery.Split(new char[] { '=' }).GetValue(0).ToString().ToLower().Trim() != qryParam.ToLower())
                            s = urlQuery;
                    }
                }
                urlQuery = s.Trim().TrimStart(new char[] { '&' }).TrimEnd(new char[] { '&' });
                // The parameter goes last with its value appended raw, e.g. p.aspx?a=1&pg=2 with
                // pg and 5 gives p.aspx?a=1&pg=5.
                sUrl = sUrl.Substring(0, sUrl.IndexOf('?') + 1) + urlQuery + (urlQuery.Trim() == "" ? qryParam + "=" : "&" + qryParam + "=");
            }
            else
            {
                // Without a query the parameter starts one: p.aspx with pg and 5 gives
                // p.aspx?pg=5.
                sUrl += "?" + qryParam + "=";
            }
            return sUrl + qryValue;
        }



        /// <summary>
        /// Removes specified parameter and its value from given url
        /// </summary>
        /// <param name="sUrl">Url</param>
        /// <param name="qryParam">Parameter Name</param>
        /// <returns>Modified url</returns>
        public static string RemoveUrlQueryParam(string sUrl, string qryParam)
        {
            if (sUrl.IndexOf('?') > -1)
            {
                string s = "";
                string urlQuery = sUrl.Substring(sUrl.IndexOf('?') + 1);
                if (urlQuery.IndexOf("&") > -1)
                {
                    foreach (string sVal in urlQuery.Split(new char[] { '&' }))
                    {
                        if (sVal.IndexOf("=") == -1)
                            s += (sVal + "&");
                        else if (sVal.Split(new char[] { '=' }).GetValue(0).ToString().ToLower().Trim() != qryParam.ToLower())
                            s += (sVal + "&");
                    }
                }
                else if (urlQuery.IndexOf("=") > -1)
                {
                    if (urlQuery.Split(new char[] { '=' }).GetValue(0).ToString().ToLower().Trim() != qryParam.ToLower())
                        s = urlQuery;
                }
                // Leading and trailing "&" left by skipped segments are trimmed.
                urlQuery = s.Trim().TrimStart(new char[] { '&' }).TrimEnd(new char[] { '&' });

                // If nothing remains the "?" is dropped too, so p.aspx?pg=2 with pg gives p.aspx.
                sUrl = urlQuery == "" ? sUrl.Substring(0, sUrl.IndexOf('?')) : sUrl.Substring(0, sUrl.IndexOf('?') + 1) + urlQuery;
            }
            return sUrl;
        }

        public static string GetUrlQueryParamValue(string sUrl, string qryParam)
        {
            string sVal = "";
            if (sUrl.IndexOf('?') > -1)
            {
                string urlQuery = sUrl.Substring(sUrl.IndexOf('?') + 1);
                if (urlQuery.IndexOf("&") > -1)
                {
                    foreach (string sQry in urlQuery.Split(new char[] { '&' }))
                    {
                        // Returns the first match; the value is the text between the first and
                        // second "=", not decoded, so a=b=c yields b for a.
                        if (sQry.IndexOf("=") > -1 && sQry.Split(new char[] { '=' }).GetValue(0).ToString().ToLower().Trim() == qryParam.ToLower())
                        {
                            sVal = sQry.Split(new char[] { '=' }).GetValue(1).ToString();
                            break;
                        }
                    }
                }
                else if (urlQuery.IndexOf("=") > -1)
                {
                    if (urlQuery.Split(new char[] { '=' }).GetValue(0).ToString().ToLower().Trim() == qryParam.ToLower())
                        sVal = urlQuery.Split(new char[] { '=' }).GetValue(1).ToString();
                }
            }
            return sVal;
        }

        /// <summary>
        /// Strips six action parameters one after another, each through RemoveUrlQueryParam, so
        /// each call sees the result of the one before.
        /// </summary>
        public static string RemoveAllActionsFromUrl(string actionUrl)
        {
            actionUrl = ReqUrl.RemoveUrlQueryParam(actionUrl, "logout");
            actionUrl = ReqUrl.RemoveUrlQueryParam(actionUrl, "acttype");
            actionUrl = ReqUrl.RemoveUrlQueryParam(actionUrl, "session");
            actionUrl = ReqUrl.RemoveUrlQueryParam(actionUrl, "lb");
            actionUrl = ReqUrl.RemoveUrlQueryParam(actionUrl, "ucd");
            actionUrl = ReqUrl.RemoveUrlQueryParam(actionUrl, "ucdtype");
            return actionUrl;
        }

        public static void StoreQueryParamsInSession(string workspaceId)
        {
            try
            {
                Dictionary<string, string> dictQryParamList = new Dictionary<string, string>();
                NameValueCollection qs = HttpContext.Current.Request.QueryString;
                if (qs.Count > 0)
                {
                    foreach (string sKey in qs.AllKeys)
                    {
                        if (string.IsNullOrEmpty(sKey)) continue;
                        // Keys are lower-cased so later lookups ignore case; values come trimmed
                        // through QueryString.
                        DictionaryHelper.AddKeyValue(dictQryParamList, sKey.ToLower(), QueryString(sKey));
                    }
                }

                // Replaces any dictionary stored earlier for this workspace; the two GetQueryParam
                // methods read it back.
                HttpContext.Current.Session[workspaceId + "_URL_CURRENT_QS"] = dictQryParamList;
            }
            catch { }

        }

        public static Dictionary<string,string> GetQueryStringList()
        {
            Dictionary<string, string> dictQryParamList = new Dictionary<string, string>();
            try
            {                
                NameValueCollection qs = HttpContext.Current.Request.QueryString;
                if (qs.Count > 0)
                {
                    foreach (string sKey in qs.AllKeys)
                    {
                        if (string.IsNullOrEmpty(sKey)) continue;
                        DictionaryHelper.AddKeyValue(dictQryParamList, sKey.ToLower(), QueryString(sKey));
                    }
                }

                // Form keys are added after query keys, but their values still come from the
                // request indexer, which checks the query string first.
                qs = HttpContext.Current.Request.Form;
                if (qs.Count > 0)
                {
                    foreach (string sKey in qs.AllKeys)
                    {
                        if (string.IsNullOrEmpty(sKey)) continue;
                        DictionaryHelper.AddKeyValue(dictQryParamList, sKey.ToLower(), QueryString(sKey));
                    }
                }
            }
            catch { }
            return dictQryParamList;
        }

        /// <summary>
        /// Gets query param value from session
        /// </summary>
        /// <param name="workspaceId">Workspace code</param>
        /// <param name="keyName">Parameter Key</param>
        /// <returns>Value</returns>
        public static string GetQueryParamFromSession(string workspaceId, string keyName)
        {
            try
            {
                Dictionary<string, string> dictQryParamList = null;
                if (HttpContext.Current.Session[workspaceId + "_URL_CURRENT_QS"] != null)
                    dictQryParamList = (Dictionary<string, string>)HttpContext.Current.Session[workspaceId + "_URL_CURRENT_QS"];

                // When nothing is stored the dictionary is null, the call throws inside the try,
                // and the method returns empty.
                if (dictQryParamList.ContainsKey(keyName.ToLower()))
                    return dictQryParamList[keyName.ToLower()].ToString();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Gets query parameters from session
        /// </summary>
        /// <param name="workspaceId">Workspace Code</param>
        /// <returns>Param List</returns>
        public static Dictionary<string,string> GetQueryParamsFromSession(string workspaceId)
        {
            // Returns null, not an empty dictionary, when nothing was stored for the workspace.
            Dictionary<string, string> dictQryParamList = null;
            if (HttpContext.Current.Session[workspaceId + "_URL_CURRENT_QS"] != null)
                dictQryParamList = (Dictionary<string, string>)HttpContext.Current.Session[workspaceId + "_URL_CURRENT_QS"];

            return dictQryParamList;
        }
    }
}
