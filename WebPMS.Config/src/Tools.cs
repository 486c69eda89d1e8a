/*
 * Static helpers used across the web pages. They rewrite asset paths and build workspace- and
 * language-aware URLs from ShopConfig settings and the current HttpContext. They validate and
 * normalise input such as emails, names, dates, passwords and mobile numbers, and they format
 * sizes, durations and ordinals. Other helpers hash strings and send mail, SMS pushes and queue
 * messages. GetBaseReplaceUrl, BuildUrl and BuildCodeUrl share one base-URL recipe:
 * ShopConfig.BaseUrl, then the workspace when REWRITER_HAS_WS is on, then a language code from a
 * fixed fallback chain when REWRITER_HAS_LANG is on. Many validators and parsers swallow
 * exceptions and return false, 0 or an empty string instead of throwing, so callers must check the
 * returned value.
 */
using System;
using System.Net;
using System.Xml;
using WebPMS.Classes;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Net.Mail;
using System.Messaging;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using GetGeoIPDetails;
using System.IO;
using System.Web.Caching;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Security.Cryptography;
using IMI.SqlWrapper;
using System.Data.SqlClient;
using WebPMS;

namespace WebPMS.Config {
    /// <summary>
    /// Every member except SendContent is static, so only SendContent needs a Tools instance.
    /// </summary>
    public class Tools {
        public static CacheDependency CHMsgs = null;
        public static XmlDocument xDocMsgs = null;

        /// <summary>
        /// Expands placeholder tags and, when URL rewriting is on, turns relative asset paths in
        /// attribute values into absolute ones. Each block first tests for a pattern with a
        /// case-insensitive IndexOf and then calls String.Replace, which matches exactly. Only the
        /// spellings written out are rewritten: "src=\"JS/" is, but "SRC=\"js/" passes the test and
        /// is left unchanged. A null HtmlCode throws on the first IndexOf.
        /// </summary>
        public static string ReplaceAssetTags(string HtmlCode) {
            // Session tags are expanded only when a logged-in user is found; otherwise the
            // $(SESSION.…) text stays in the output.
            if(HtmlCode.IndexOf("$(SESSION.", StringComparison.CurrentCultureIgnoreCase) > -1) {
                LoggedUser objLoggedUser = CacheInfo.GetLoggedUser();
                if(objLoggedUser != null) {
                    HtmlCode = HtmlCode.Replace("$(SESSION.USEREMAIL)", objLoggedUser.EmailId);
                    HtmlCode = HtmlCode.Replace("$(SESSION.LOGINID)", objLoggedUser.LoginId);
                }
                objLoggedUser = null;
            }

            // The tag and build-number replacements run before the APPLY_URLREWRITE check, so they
            // apply whether or not rewriting is enabled.
            if(HtmlCode.IndexOf("$(UNIXTIME)", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("$(UNIXTIME)", DateTime.Now.UnixTimeStampUTC().ToString());
            }

            if(HtmlCode.IndexOf("$(BASEURL)", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("$(BASEURL)", GetBaseReplaceUrl());
            }

            // The JS and CSS version markers both receive the same BUILDNUMBER value.
            if(HtmlCode.IndexOf("!JSVNO!", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("!JSVNO!", ShopConfig.Get("BUILDNUMBER"));
            }

            if(HtmlCode.IndexOf("!CSSVNO!", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("!CSSVNO!", ShopConfig.Get("BUILDNUMBER"));
            }

            // From here on, paths are rewritten only when APPLY_URLREWRITE reads as true through
            // GetBoolean.
            if(!ShopConfig.Get("APPLY_URLREWRITE").GetBoolean())
                return HtmlCode;

            // Paths under assets/ go to ShopConfig.DataUrl. Paths under js/, css/, images/, img/
            // and custdata/ go to the workspace's AssetUrl, and the ../ forms of js/, css/ and
            // images/ go to ShopConfig.BaseUrl. Single- and double-quoted attributes are handled
            // by separate blocks.
            if(HtmlCode.IndexOf("src=\"assets/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src=\"assets/", "src=\"" + ShopConfig.DataUrl + "assets/");
            }
            if(HtmlCode.IndexOf("src='assets/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src='assets/", "src='" + ShopConfig.DataUrl + "assets/");
            }
            
            if(HtmlCode.IndexOf("src=\"js/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                // The second Replace folds the capitalised folder name into lower-case js/ in the
                // output; CSS/, Images/ and CustData/ are paired the same way below.
                HtmlCode = HtmlCode.Replace("src=\"js/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "js/");
                HtmlCode = HtmlCode.Replace("src=\"JS/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "js/");
            }
            if(HtmlCode.IndexOf("src='js/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src='js/", "src='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "js/");
                HtmlCode = HtmlCode.Replace("src='JS/", "src='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "js/");
            }
            
            // "src=\"js/" cannot match inside "src=\"../js/" because there the quote is followed
            // by ../, so the parent-folder forms reach these blocks untouched.
            if(HtmlCode.IndexOf("src=\"../js/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src=\"../js/", "src=\"" + ShopConfig.BaseUrl + "js/");
                HtmlCode = HtmlCode.Replace("src=\"../JS/", "src=\"" + ShopConfig.BaseUrl + "js/");
            }
            if(HtmlCode.IndexOf("src='../js/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src='../js/", "src='" + ShopConfig.BaseUrl + "js/");
                HtmlCode = HtmlCode.Replace("src='../JS/", "src='" + ShopConfig.BaseUrl + "js/");
            }

            if(HtmlCode.IndexOf("href=\"css/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href=\"css/", "href=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "css/");
                HtmlCode = HtmlCode.Replace("href=\"CSS/", "href=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "css/");
            }
            if(HtmlCode.IndexOf("href='css/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href='css/", "href='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "css/");
                HtmlCode = HtmlCode.Replace("href='CSS/", "href='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "css/");
            }
            
            if(HtmlCode.IndexOf("href=\"../css/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href=\"../css/", "href=\"" + ShopConfig.BaseUrl + "css/");
                HtmlCode = HtmlCode.Replace("href=\"../CSS/", "href=\"" + ShopConfig.BaseUrl + "css/");
            }
            if(HtmlCode.IndexOf("href='../css/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href='../css/", "href='" + ShopConfig.BaseUrl + "css/");
                HtmlCode = HtmlCode.Replace("href='../CSS/", "href='" + ShopConfig.BaseUrl + "css/");
            }

            if(HtmlCode.IndexOf("src=\"images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src=\"images/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
                HtmlCode = HtmlCode.Replace("src=\"Images/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
            }
            if(HtmlCode.IndexOf("href=\"images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href=\"images/", "href=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
                HtmlCode = HtmlCode.Replace("href=\"Images/", "href=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
            }
            
            // img/ is rewritten only in double-quoted src attributes and has no capitalised
            // variant.
            if(HtmlCode.IndexOf("src=\"img/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src=\"img/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "img/");
            }
            if(HtmlCode.IndexOf("src='images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src='images/", "src='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
                HtmlCode = HtmlCode.Replace("src='Images/", "src='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
            }
            if(HtmlCode.IndexOf("href='images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href='images/", "href='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
                HtmlCode = HtmlCode.Replace("href='Images/", "href='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "images/");
            }
            
            if(HtmlCode.IndexOf("src=\"../images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src=\"../images/", "src=\"" + ShopConfig.BaseUrl + "images/");
                HtmlCode = HtmlCode.Replace("src=\"../Images/", "src=\"" + ShopConfig.BaseUrl + "images/");
            }
            if(HtmlCode.IndexOf("href=\"../images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href=\"../images/", "href=\"" + ShopConfig.BaseUrl + "images/");
                HtmlCode = HtmlCode.Replace("href=\"../Images/", "href=\"" + ShopConfig.BaseUrl + "images/");
            }
            if(HtmlCode.IndexOf("src='../images/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src='../images/", "src='" + ShopConfig.BaseUrl + "images/");
                HtmlCode = HtmlCode.Replace("src='../Images/", "src='" + ShopConfig.BaseUrl + "images/");
            }
            if(HtmlCode.IndexOf("href='../images/", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                HtmlCode = HtmlCode.Replace("href='../images/", "href='" + ShopConfig.BaseUrl + "images/");
                HtmlCode = HtmlCode.Replace("href='../Images/", "href='" + ShopConfig.BaseUrl + "images/");
            }

            // The presence test is written in lower case but, being case-insensitive, also fires
            // for CustData/, which the first Replace then handles.
            if (HtmlCode.IndexOf("src=\"custdata/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("src=\"CustData/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
                HtmlCode = HtmlCode.Replace("src=\"custdata/", "src=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
            }
            if(HtmlCode.IndexOf("href=\"custdata/", StringComparison.CurrentCultureIgnoreCase) > -1) {
                HtmlCode = HtmlCode.Replace("href=\"CustData/", "href=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
                HtmlCode = HtmlCode.Replace("href=\"custdata/", "href=\"" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
            }
            if(HtmlCode.IndexOf("src='custdata/", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                HtmlCode = HtmlCode.Replace("src='CustData/", "src='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
                HtmlCode = HtmlCode.Replace("src='custdata/", "src='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
            }
            if(HtmlCode.IndexOf("href='custdata/", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                HtmlCode = HtmlCode.Replace("href='CustData/", "href='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
                HtmlCode = HtmlCode.Replace("href='custdata/", "href='" + ShopConfig.AssetUrl(ObderelContext.Instance.Workspace) + "custdata/");
            }

            return HtmlCode;
        }

        /// <summary>
        /// Builds the root that replaces $(BASEURL). With both flags on, workspace ws1 and language
        /// code fr, the result is BaseUrl + "ws1/fr/". No slash is inserted before the workspace,
        /// so BaseUrl needs its own trailing slash for the segments to stay separate.
        /// </summary>
        public static string GetBaseReplaceUrl() {
            string BaseUrl = ShopConfig.BaseUrl;
            if (ShopConfig.GetConfig("REWRITER_HAS_WS").GetBoolean())
                BaseUrl = BaseUrl + ObderelContext.Instance.Workspace + "/";

            if(ShopConfig.GetConfig("REWRITER_HAS_LANG").GetBoolean()) {
                // The language code falls back in four steps: LANG_CODE_ plus the session language
                // for this workspace, then LANG_CODE_ plus ObderelContext.Instance.LangId, then
                // LANG_CODE_0, then the literal "en". Example: session language 2 with LANG_CODE_2
                // empty, LangId also unmapped and LANG_CODE_0 set to de gives the segment de/.
                // BuildUrl and BuildCodeUrl repeat this chain, so a change here must be made in
                // all three.
                string tmpLangCode = CacheInfo.GetLanguageSession(ObderelContext.Instance.Workspace);

                tmpLangCode = ShopConfig.Get("LANG_CODE_" + tmpLangCode);
                if(String.IsNullOrEmpty(tmpLangCode)) {
                    tmpLangCode = ShopConfig.Get("LANG_CODE_" + ObderelContext.Instance.LangId);
                    if(String.IsNullOrEmpty(tmpLangCode)) {
                        tmpLangCode = ShopConfig.Get("LANG_CODE_0");
                        if(String.IsNullOrEmpty(tmpLangCode))
                            tmpLangCode = "en";
                    }
                }

                BaseUrl = BaseUrl + tmpLangCode + "/";
            }
            
            return BaseUrl.ToString();
        }

        /// <summary>
        /// Maps a page link onto the rewritten URL scheme: the page's file name without extension
        /// goes under the base URL with its workspace and language segments, and the query string
        /// is carried across. Links come back unchanged when APPLY_URLREWRITE is off, when they
        /// have an extension other than .aspx, or when they are absolute links to another host or
        /// outside BaseUrl's path. Example: with both rewriter flags on, workspace ws1 and language
        /// en, "shop/products.aspx?id=5" becomes BaseUrl + "ws1/en/products" with query id=5, and
        /// shop/ is dropped.
        /// </summary>
        public static string BuildUrl(string url) {
            if(!ShopConfig.Get("APPLY_URLREWRITE").GetBoolean()) return url;
            string sQry = "";
            // cmpUrl is the link without its query and is used for the extension test and the page
            // name; sQry keeps the text after the first '?'.
            string cmpUrl = url.TrimEnd('?'); 

            int iqpos = url.IndexOf('?');
            if(iqpos > -1) {
                cmpUrl = url.Substring(0, url.IndexOf('?'));
                sQry = url.Substring(url.IndexOf('?') + 1);
            }

            // An extensionless link such as "products" passes like a .aspx one, while "logo.png"
            // is returned as given. The extension is lowercased first, so .ASPX also passes.
            string sExtCheck = Path.GetExtension(cmpUrl);
            if(!string.IsNullOrEmpty(sExtCheck) && !sExtCheck.ToLower().Equals(".aspx")) return url;
            string BaseUrl = ShopConfig.BaseUrl;

            if(url.ToLower().StartsWith("http")) {
                UriBuilder uri = new UriBuilder(url);
                UriBuilder BaseURI = new UriBuilder(BaseUrl);
                if(!BaseURI.Host.ToLower().Replace("www.", "").Equals(uri.Host.ToLower().Replace("www.", ""))) {
                    BaseURI = null;
                    uri = null;
                    return url;
                }

                if(!uri.Path.ToLower().StartsWith(BaseURI.Path.ToLower())) {
                    BaseURI = null;
                    uri = null;
                    return url;
                }
            }

            if(ShopConfig.GetConfig("REWRITER_HAS_WS").GetBoolean())
                BaseUrl = BaseUrl + ObderelContext.Instance.Workspace + "/";

            if(ShopConfig.GetConfig("REWRITER_HAS_LANG").GetBoolean()) {
                string tmpLangCode = CacheInfo.GetLanguageSession(ObderelContext.Instance.Workspace);

                tmpLangCode = ShopConfig.Get("LANG_CODE_" + tmpLangCode);
                if (String.IsNullOrEmpty(tmpLangCode))
                {
                    tmpLangCode = ShopConfig.Get("LANG_CODE_" + ObderelContext.Instance.LangId);
                    if (String.IsNullOrEmpty(tmpLangCode))
                    {
                        tmpLangCode = ShopConfig.Get("LANG_CODE_0");
                        if (String.IsNullOrEmpty(tmpLangCode))
                            tmpLangCode = "en";
                    }
                }

                BaseUrl = BaseUrl + tmpLangCode + "/";
            }

            // Only the file name survives: any folders, scheme or host in the link are replaced by
            // the computed base.
            BaseUrl += Path.GetFileNameWithoutExtension(cmpUrl);

            if(!BaseUrl.ToString().StartsWith("http"))
                BaseUrl = "http://" + HttpContext.Current.Request.Url.Host + "/" + BaseUrl.TrimStart('/');

            UriBuilder combined = new UriBuilder(BaseUrl);

            if (HttpContext.Current.Request.Url.Host.ToLower().StartsWith("www."))
                combined.Host = "www." + combined.Host.ToLower().Replace("www.", "");

            // A leading '?' or '&' and a trailing '&' are trimmed from the carried query, so
            // "a=1&" is set as "a=1".
            if (!String.IsNullOrEmpty(sQry))
                combined.Query = sQry.TrimStart('?').TrimStart('&').TrimEnd('&');
            
            // lang and ws are handed to RemoveQueryParam first. Then, when the current request has
            // a non-empty qid, that value is set with SetQueryParam.
            combined = combined.RemoveQueryParam("lang");
            combined = combined.RemoveQueryParam("ws");

            if(ReqUrl.QueryString("qid") != "")
                combined = combined.SetQueryParam("qid", ReqUrl.QueryString("qid"));

            if (!HttpContext.Current.Request.IsLocal && HttpContext.Current.Request.IsSecureConnection && combined.ToString().ToLower().StartsWith("http://"))
            {
                combined.Scheme = "https";
                if (ShopConfig.Get("HTTPS_PORT").GetInt() > 0)
                    combined.Port = ShopConfig.Get("HTTPS_PORT").GetInt();
            }

            // Port -1 makes UriBuilder use the scheme's default port and leave it out of the
            // string. DISABLE_PORT is applied last, so it also overrides HTTPS_PORT.
            if (ShopConfig.Get("DISABLE_PORT").GetBoolean())
            {
                combined.Port = -1;
            }
            return combined.ToString();
        }

        /// <summary>
        /// Builds a link to the rewritten root that carries only the ucd value from url, plus the
        /// current request's qid when non-empty. The path and every other query parameter of url
        /// are not kept. Unlike BuildUrl, there is no extension or host test, and a relative
        /// BaseUrl is not prefixed with the request host.
        /// </summary>
        public static string BuildCodeUrl(string url) {
            if(!ShopConfig.Get("APPLY_URLREWRITE").GetBoolean()) return url;
            string BaseUrl = ShopConfig.BaseUrl;
            if(ShopConfig.GetConfig("REWRITER_HAS_WS").GetBoolean())
                BaseUrl = BaseUrl + ObderelContext.Instance.Workspace + "/";

            if(ShopConfig.GetConfig("REWRITER_HAS_LANG").GetBoolean()) {
                string tmpLangCode = CacheInfo.GetLanguageSession(ObderelContext.Instance.Workspace);

                tmpLangCode = ShopConfig.Get("LANG_CODE_" + tmpLangCode);
                if(String.IsNullOrEmpty(tmpLangCode)) {
                    tmpLangCode = ShopConfig.Get("LANG_CODE_" + ObderelContext.Instance.LangId);
                    if(String.IsNullOrEmpty(tmpLangCode)) {
                        tmpLangCode = ShopConfig.Get("LANG_CODE_0");
                        if(String.IsNullOrEmpty(tmpLangCode))
                            tmpLangCode = "en";
                    }
                }

                BaseUrl = BaseUrl + tmpLangCode + "/";
            }

            UriBuilder uri = new UriBuilder(url);
            UriBuilder combined = new UriBuilder(BaseUrl);

            if (HttpContext.Current.Request.Url.Host.ToLower().StartsWith("www."))
                combined.Host = "www." + combined.Host.ToLower().Replace("www.", "");

            // ucd is read from url with GetQueryParam and copied onto the base.
            combined = combined.SetQueryParam("ucd", uri.GetQueryParam("ucd"));

            if(ReqUrl.QueryString("qid") != "")
                combined = combined.SetQueryParam("qid", ReqUrl.QueryString("qid"));

            // Same https upgrade and port rules as in BuildUrl.
            if (!HttpContext.Current.Request.IsLocal && HttpContext.Current.Request.IsSecureConnection && combined.ToString().ToLower().StartsWith("http://"))
            {
                combined.Scheme = "https";
                if (ShopConfig.Get("HTTPS_PORT").GetInt() > 0)
                    combined.Port = ShopConfig.Get("HTTPS_PORT").GetInt();
            }

            
            if (ShopConfig.Get("DISABLE_PORT").GetBoolean())
            {
                combined.Port = -1;
            }
            return combined.ToString();
        }

        /// <summary>
        /// Returns a SHA-512 hex fingerprint of the session id, the login id (UNKNOWN when nobody
        /// is logged in), and the browser name, platform, major and minor version. The same
        /// session, user and browser always give the same 128-character string, and a change of
        /// login or browser version changes it. Any exception, for example when there is no
        /// session, yields an empty string, which callers have to treat as no token.
        /// </summary>
        public static string GetSessionHijackToken() {
            string hftoken = string.Empty;
            try {
                var objStr = new StringBuilder();
                objStr.Append(HttpContext.Current.Session.SessionID);

                LoggedUser objLoggedUser = CacheInfo.GetLoggedUser();
                if(objLoggedUser != null)
                    objStr.Append(objLoggedUser.LoginId);
                else
                    objStr.Append("UNKNOWN");
                objLoggedUser = null;

                objStr.Append(HttpContext.Current.Request.Browser.Browser);
                objStr.Append(HttpContext.Current.Request.Browser.Platform);
                objStr.Append(HttpContext.Current.Request.Browser.MajorVersion);
                objStr.Append(HttpContext.Current.Request.Browser.MinorVersion);

                hftoken = Tools.GetSHA512Hash(objStr.ToString());
            }
            catch {}
            return hftoken;
        }

        /// <summary>
        /// Searches the lower-cased User-Agent for each entry of a built-in list plus the
        /// comma-separated MOBILE_BROWSERS setting, stopping at the first hit. Matching is plain
        /// substring search, so short entries such as lg, gt or mot match anywhere in the header. A
        /// missing User-Agent, or any exception, gives false.
        /// </summary>
        public static bool IsMobileDevice() {
            bool retVal = false;
            try
            {
                string OtherMobiles = "";

                if (!String.IsNullOrEmpty(ShopConfig.Get("MOBILE_BROWSERS")))
                    OtherMobiles = "," + ShopConfig.Get("MOBILE_BROWSERS").TrimStart(',').TrimEnd(',');

                string BrowserList = "nokia,samsung,mot,motorola,gt,android,midp,cdlc,micromax,blackberry,iphone,sgh,spice,nokia,mot,htc,sonyericsson,samsung,lg,iphone,vodafone,blackberry,Lumia,sharp,SCP,Mobile Ninesky,micromax,iPad,Huawei,BB10,WAP-Browser" + OtherMobiles;

                string userAgent = (HttpContext.Current.Request.Headers["User-Agent"] != null) ? HttpContext.Current.Request.Headers["User-Agent"].ToLower() : "";

                if (!String.IsNullOrEmpty(BrowserList) && !String.IsNullOrEmpty(userAgent))
                {
                    string[] arrLst = BrowserList.Split(',');

                    foreach (string strChkBrowser in arrLst)
                    {
                        if (strChkBrowser.Trim() == string.Empty)
                            continue;
                        // Both sides are lowercased, so mixed-case entries such as Lumia and iPad
                        // still match; repeated entries only cost an extra check.
                        if (userAgent.ToLower().IndexOf(strChkBrowser.ToLower()) != -1)
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }
            catch { }

            return retVal;
        }

        /// <summary>
        /// These one-line methods forward to ReqUrl or ShopConfig.Get. The parameterless
        /// GetCurrentRequestUrl passes an empty string, and the parameterless GetSafeRawUrl passes
        /// the current request's RawUrl.
        /// </summary>
        public static string ReplaceWithUrlQueryParams(string url)
        {
            return ReqUrl.ReplaceWithUrlQueryParams(url);
        }

        public static string GetCurrentRequestUrl()
        {
            return ReqUrl.GetCurrentRequestUrl("");
        }

        public static string GetCurrentRequestUrl(string currentUrl)
        {
            return ReqUrl.GetCurrentRequestUrl(currentUrl);
        }

        public static string GetSafeRawUrl()
        {
            return ReqUrl.GetSafeRawUrl(HttpContext.Current.Request.RawUrl);
        }

        public static string GetSafeRawUrl(string url)
        {

            return ReqUrl.GetSafeRawUrl(url);
        }

        public static string RemoveAddUrlQueryParam(string sUrl, string qryParam, string qryValue)
        {
            return ReqUrl.RemoveAddUrlQueryParam(sUrl, qryParam, qryValue);
        }

        public static string RemoveUrlQueryParam(string sUrl, string qryParam)
        {
            return ReqUrl.RemoveUrlQueryParam(sUrl, qryParam);
        }

        public static string GetUrlQueryParamValue(string sUrl, string qryParam)
        {
            return ReqUrl.GetUrlQueryParamValue(sUrl, qryParam);
        }

        public static string GetConfig(string key)
        {
            return ShopConfig.Get(key);
        }

        public static string GenerateID()
        {
            return GetGUID();
        }

        public static string GenerateID(string prefix)
        {
            return string.Format("{0}_{1}", prefix, GetGUID());
        }

        /// <summary>
        /// Format N gives 32 hexadecimal digits with no hyphens or braces. GenerateID(prefix) joins
        /// the prefix and this value with an underscore, e.g. "ord_" followed by the 32 digits.
        /// </summary>
        public static string GetGUID()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Replaces a leading country code with a single 0: with COUNTRYCODE 44, "441234567890"
        /// becomes "01234567890". The number is returned unchanged when the code is empty, or when
        /// the number is not longer than the code or does not start with it. The code is
        /// upper-cased before the comparison.
        /// </summary>
        public static string GetMobileNoStartWithZero(string workspaceId, string mobileNo)
        {
            string strCountryCode = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/COUNTRYCODE").ToUpper();
            if (!string.IsNullOrEmpty(strCountryCode) && mobileNo.Length > strCountryCode.Length && mobileNo.StartsWith(strCountryCode))
                mobileNo = "0" + mobileNo.Substring(strCountryCode.Length);

            return mobileNo;
        }

        /// <summary>
        /// Treats y, t, a, 1, on, true, yes and active as true in any letter case, and everything
        /// else as false. Spaces are not trimmed, so " yes" is false, and a null value throws on
        /// ToLower.
        /// </summary>
        public static bool GetBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "y":
                case "t":
                case "a":
                case "1":
                case "on":
                case "true":
                case "yes":
                case "active":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Trims and parses. Null, empty, non-numeric or out-of-range text all give 0, so a real 0
        /// cannot be told apart from a failed parse. GetNumeric does the same over the long range.
        /// </summary>
        public static int GetInteger(string value)
        {
            try
            {
                return int.Parse(value.Trim());
            }
            catch
            {
                return 0;
            }

        }

        public static long GetNumeric(string value)
        {
            try
            {
                return long.Parse(value.Trim());
            }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// Returns the trimmed attribute value, or an empty string when the attribute is missing. A
        /// null node, or one without an attribute collection, also gives an empty string through
        /// the catch.
        /// </summary>
        public static string GetAttributeValue(XmlNode xnTmp, string sAttr)
        {
            try
            {
                return xnTmp.Attributes[sAttr] != null ? xnTmp.Attributes[sAttr].Value.Trim() : "";
            }
            catch
            {
                return string.Empty;
            }
        }

        public static bool IsValidEmail(string emailId)
        {
            // The local part must start and end with a letter or digit and may hold hyphens, dots,
            // word characters and apostrophes between them; the doubled quote is one apostrophe in
            // a verbatim string. Each domain label needs at least two characters, starting and
            // ending with a letter or digit, and the final label is 2 to 9 letters. A null emailId
            // throws.
            string Pattern = @"^([0-9a-zA-Z]([-.\w'']*[0-9a-zA-Z])*@([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,9})$";
            Regex RE = new Regex(Pattern);
            return RE.IsMatch(emailId);
        }

        public static bool IsDecimal(string value)
        {
            // Accepts any non-empty run of digits and dots, so "1.2.3" and "." match while "-1"
            // and "1,5" do not.
            return new Regex("^[0-9.]+$").IsMatch(value);
        }
        public static bool IsAlpha(string value)
        {
            return new Regex("^[a-zA-Z]+$").IsMatch(value);
        }
        public static bool IsNumeric(string value)
        {
            return new Regex("^[0-9]+$").IsMatch(value);
        }

        public static bool IsNumericWithAllowedChars(string value, string sAllowedChars)
        {
            // sAllowedChars goes into the character class as written, so ], \ and - keep their
            // regex meaning there and must be escaped by the caller. Example: "+ " lets "+44 123"
            // pass. The same rule holds for IsAlphaNumericWithAllowedChars.
            return new Regex("^[0-9" + sAllowedChars + "]+$").IsMatch(value);
        }

        public static bool IsAlphaNumericWithAllowedChars(string value, string sAllowedChars)
        {
            return new Regex("^[a-zA-Z0-9" + sAllowedChars + "]+$").IsMatch(value);
        }

        public static bool IsAlphaNumeric(string value)
        {
            return new Regex("^[a-zA-Z0-9]+$").IsMatch(value);
        }

        public static bool IsAlphaNumericWithIfan(string value)
        {
            return new Regex("^[a-zA-Z0-9-]+$").IsMatch(value);
        }

        /// <summary>
        /// The name checks differ only in punctuation. IsName allows letters, digits, underscore,
        /// dot and any whitespace; IsNameWOD drops the dot and IsNameWOS drops whitespace. Each
        /// needs at least one character, so an empty string fails.
        /// </summary>
        public static bool IsName(string value)
        {
            string Pattern = @"^[a-zA-Z0-9_.\s]+$";
            return new Regex(Pattern).IsMatch(value);
        }

        public static bool IsNameWOD(string value)
        {
            string Pattern = @"^[a-zA-Z0-9_\s]+$";
            return new Regex(Pattern).IsMatch(value);
        }

        public static bool IsNameWithUSCI(string value)
        {
            string Pattern = @"^[a-zA-Z0-9-:_\s]+$";
            return new Regex(Pattern).IsMatch(value);
        }

        public static bool IsNameWOS(string value)
        {
            string Pattern = @"^[a-zA-Z0-9_.]+$";
            return new Regex(Pattern).IsMatch(value);
        }

        /// <summary>
        /// Accepts a date of birth that parses and lies strictly before CustomTime.Get(). dt starts
        /// ten minutes in the future, so a value that fails to parse keeps that placeholder and the
        /// check returns false. DOB_FORMAT, default dd-MM-yyyy, is set as the short date pattern,
        /// but Convert.ToDateTime is not an exact parse, so other forms it recognises can also
        /// pass.
        /// </summary>
        public static bool IsValidDOB(string workspaceId, string value)
        {
            try
            {
                string format = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/DOB_FORMAT");
                if (string.IsNullOrEmpty(format)) format = "dd-MM-yyyy";

                DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();
                DateTime dt = CustomTime.Get().AddMinutes(10.0);

                try
                {
                    dateFormat.ShortDatePattern = format;
                    dt = Convert.ToDateTime(value, dateFormat);
                }
                catch { }

                if (dt < CustomTime.Get())
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same parsing as IsValidDOB without the past-date rule. date is written only on success
        /// and otherwise keeps the caller's value.
        /// </summary>
        public static bool IsValidDate(string format, string value, ref DateTime date)
        {
            try
            {
                if (string.IsNullOrEmpty(format)) format = "dd-MM-yyyy";

                DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();

                try
                {
                    dateFormat.ShortDatePattern = format;
                    date = Convert.ToDateTime(value, dateFormat);
                    return true;
                }
                catch { }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// min and max are pasted into the quantifier as text: "3" and "20" give {3,20}, and an
        /// empty max gives {3,}, which has no upper limit.
        /// </summary>
        public static bool HasValidNameCharacters(string value, string min, string max)
        {
            return new Regex("^[A-Za-z0-9. _]{" + min + "," + max + "}$").IsMatch(value);
        }

        /// <summary>
        /// Requires digits only and a length from min to max inclusive: ("12345", 5, 10) is true
        /// and ("1234", 5, 10) is false.
        /// </summary>
        public static bool ValidateMobileno(string value, int min, int max)
        {
            if (IsNumeric(value))
            {
                if ((min <= value.Length) && (value.Length <= max))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// When IsAlphaNumeric is true, letters, digits and !@#$^*()_~= are allowed; otherwise
        /// digits only. In both cases the length runs from min to max, and inside the class $ and ^
        /// are literal characters.
        /// </summary>
        public static bool HasValidPasswordCharacters(bool IsAlphaNumeric, string value, string min, string max)
        {
            string strPattern = IsAlphaNumeric ? "^[A-Za-z0-9!@#$^*()_~=]{" + min + "," + max + "}$" : "^[0-9]{" + min + "," + max + "}$";

            return new Regex(strPattern).IsMatch(value);
        }

        /// <summary>
        /// Sends strData to a mobile number through HTTP push gateways whose URL templates come
        /// from the workspace configuration, logging each request URL and response in LogMsg. A
        /// binary push splits the URL and title into parts with MsgLib.CServInd and makes one
        /// request per part; a text push makes one request. Whitespace-only data returns false with
        /// only the PushData line logged.
        /// </summary>
        public bool SendContent(string strData, string toMobileNo, bool IsTextPush, string pushTitle, out StringBuilder LogMsg)
        {
            LogMsg = new StringBuilder();
            LogMsg.Append(string.Format("PushData:{0}{1}", strData, Environment.NewLine));

            if (strData.Trim() == string.Empty)
                return false;

            string strPushUrl = string.Empty;
            bool bSendStatus = false;

            if (!IsTextPush)
            {
                LogMsg.Append(string.Format("BinaryPush:{0}{1}", strData, Environment.NewLine));

                // Templates store '&' as '*', and the !…! placeholders are filled per part.
                // !CARRIER!, !CIRCLE! and !SC! become empty, and !TICKS! gets the current tick
                // count.
                strPushUrl = APIPath.GetUrl(ObderelContext.Instance.Workspace, "PUSH_CONFIG/WAP_PUSH_URL").Trim();

                strData = strData.Replace("http://", "").Trim();

                string strUDH = string.Empty;
                string strUD = string.Empty;
                // strOk is the text whose presence in a gateway response counts as success. An
                // empty value matches every response, since IndexOf with an empty string returns
                // 0.
                string strOk = CacheInfo.GetConfigInnerText(ObderelContext.Instance.Workspace, "PUSH_CONFIG/WAP_PUSH_SMS_RESP").Trim(); 

                MsgLib.CServInd objPSMS = new MsgLib.CServInd();
                objPSMS.SetURL(strData);
                objPSMS.SetDescription(pushTitle);

                // SetURL and SetDescription run before GeneratePDU, whose return value is the
                // number of parts read back with GetUDH_at and GetUD_at.
                int iTotalParts = objPSMS.GeneratePDU();

                for (int iPart = 0; iPart < iTotalParts; iPart++)
                {
                    strUDH = objPSMS.GetUDH_at(iPart);
                    strUD = objPSMS.GetUD_at(iPart);

                    try
                    {
                        string strPostData = strPushUrl.Replace("*", "&");
                        strPostData = strPostData.Replace("!UDH!", strUDH);
                        strPostData = strPostData.Replace("!UD!", strUD);
                        strPostData = strPostData.Replace("!MOBILENO!", toMobileNo);
                        strPostData = strPostData.Replace("!CARRIER!", "");
                        strPostData = strPostData.Replace("!CIRCLE!", "");
                        strPostData = strPostData.Replace("!SC!", "");
                        strPostData = strPostData.Replace("!TICKS!", DateTime.Now.Ticks.ToString());
                        // Multi-part pushes get a part counter, so the second of three parts gets
                        // "(2/3)"; a single part gets an empty comment.
                        if (iTotalParts > 1)
                            strPostData = strPostData.Replace("!COMMENT!", string.Format("({0}/{1})", iPart + 1, iTotalParts));
                        else
                            strPostData = strPostData.Replace("!COMMENT!", "");

                        LogMsg.Append(string.Format("Url:{0}{1}", strPostData, Environment.NewLine));

                        string sResp = clsWebRequest.Do(strPostData, "Shop.clsPromotions.SendContent()", eTrapHttp.HTTP_WAPPUSH_FAILED);
                        LogMsg.Append(string.Format("Resp:{0}{1}", sResp, Environment.NewLine));

                        // bSendStatus turns true on a response containing strOk and false only on
                        // an exception, so after the loop it reflects the latest such event. A
                        // response without strOk leaves the earlier value, and zero parts leave it
                        // false.
                        if (sResp.IndexOf(strOk) > -1)
                            bSendStatus = true;
                    }
                    catch
                    {
                        bSendStatus = false;
                    }
                }
            }
            else
            {
                LogMsg.Append(string.Format("TextPush:{0}{1}", strData, Environment.NewLine));
                // The text path returns true whether or not TXT_PUSH_URL is configured and
                // whatever the gateway answers; only the log shows the outcome.
                strPushUrl = APIPath.GetUrl(ObderelContext.Instance.Workspace, "PUSH_CONFIG/TXT_PUSH_URL").Trim();

                if (strPushUrl.Trim() != "")
                {
                    // Carriage returns are dropped and the text is URL-encoded before it replaces
                    // !MSG!, so line feeds travel as %0a.
                    strData = strData.Replace("\r", "");
                    strData = HttpUtility.UrlEncode(strData);

                    strPushUrl = strPushUrl.Replace("*", "&");
                    strPushUrl = strPushUrl.Replace("!MOBILENO!", toMobileNo);
                    strPushUrl = strPushUrl.Replace("!CIRCLE!", "");
                    strPushUrl = strPushUrl.Replace("!SC!", "");
                    strPushUrl = strPushUrl.Replace("!MSG!", strData);
                    strPushUrl = strPushUrl.Replace("!TICKS!", DateTime.Now.Ticks.ToString());

                    LogMsg.Append(string.Format("Url:{0}{1}", strPushUrl, Environment.NewLine));

                    string sResp = clsWebRequest.Do(strPushUrl, "Shop.clsPromotions.SendContent()", eTrapHttp.HTTP_TEXTPUSH_FAILED);

                    LogMsg.Append(string.Format("Resp:{0}{1}", sResp, Environment.NewLine));

                    return true;
                }
                else
                {
                    return true;
                }
            }
            return bSendStatus;
        }

        /// <summary>
        /// Returns a random numeric PIN of 4 to 7 digits, clamping other lengths into that range.
        /// The bounds come from padding 1111 with 1s and 9999 with 9s, so length 6 gives 111111 and
        /// 999999. Four bytes from RNGCryptoServiceProvider modulo the span 888888 are added to the
        /// minimum, giving 111111 to 999998. The first digit is therefore never 0 and the length
        /// always equals the clamped pinLength. Any exception returns an empty string.
        /// </summary>
        public static string GenerateNumericPIN(int pinLength)
        {
            try
            {
                if (pinLength < 4)
                    pinLength = 4;
                if (pinLength > 7)
                    pinLength = 7;

                int minVal = 1111; int maxVal = 9999;

                minVal = Convert.ToInt32(minVal.ToString().PadLeft(pinLength, '1'));
                maxVal = Convert.ToInt32(maxVal.ToString().PadLeft(pinLength, '9'));

                byte[] rndBytes = new byte[4];
                using (RNGCryptoServiceProvider objRandom = new RNGCryptoServiceProvider())
                    objRandom.GetBytes(rndBytes);

                int pinNo = minVal + (int)(BitConverter.ToUInt32(rndBytes, 0) % (uint)(maxVal - minVal));

                return pinNo.ToString();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Same as HasValidPasswordCharacters, but the alphanumeric case allows no punctuation.
        /// </summary>
        public static bool HasValidAlpthanumericPasswordCharacters(bool IsAlphaNumeric, string value, string min, string max)
        {
            string strPattern = IsAlphaNumeric ? "^[A-Za-z0-9]{" + min + "," + max + "}$" : "^[0-9]{" + min + "," + max + "}$";

            return new Regex(strPattern).IsMatch(value);
        }

        /// <summary>
        /// Builds a yyyy-MM-dd string and returns true only when it parses and is not after
        /// CustomTime.Get(). Impossible dates such as month 13 or 30 February throw in
        /// Convert.ToDateTime and give false. The parsed date is midnight, so today's date is
        /// valid.
        /// </summary>
        public static bool IsValidDate(int year, int month, int day)
        {
            try
            {
                DateTime dt1 = Convert.ToDateTime(string.Format("{0:0000}-{1:00}-{2:00}", year, month, day));
                if (dt1 > CustomTime.Get())
                    return false;
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Formats seconds as hh:mm:ss from one hour up and as mm:ss below it: 3725 gives 01:02:05
        /// and 125 gives 02:05. Hours do not wrap at 24, so 90000 gives 25:00:00.
        /// </summary>
        public static string GetDuration(int iSeconds)
        {
            if (iSeconds >= 3600)
                return string.Format("{0:00}:{1:00}:{2:00}", (iSeconds / 3600), ((iSeconds / 60) % 60), (iSeconds % 60));
            else
                return string.Format("{0:00}:{1:00}", (iSeconds / 60), (iSeconds % 60));
        }

        /// <summary>
        /// If GetInt throws, iSeconds stays 0 and the result is 00:00.
        /// </summary>
        public static string GetDuration(string sSeconds)
        {
            int iSeconds = 0;
            try
            {
                iSeconds = sSeconds.GetInt();
            }
            catch
            {

            }
            return GetDuration(iSeconds);
        }

        /// <summary>
        /// Uses whole-number division and strict greater-than thresholds: 1024 bytes prints as 1024
        /// B, 1536 as 1 KB, and exactly 1048576 as 1024 KB.
        /// </summary>
        public static string GetContentSizeNoDecimals(long lbytesIn)
        {
            if (lbytesIn > 1024 * 1024)
                return string.Format("{0}", ((lbytesIn / 1024) / 1024)) + " MB";
            else if (lbytesIn > 1024)
                return string.Format("{0}", (lbytesIn / 1024)) + " KB";
            else
                return string.Format("{0}", lbytesIn) + " B";
        }

        /// <summary>
        /// Same thresholds with two decimals in the current culture's format: 1536 gives 1.50 KB.
        /// The byte branch pads to two digits, so 5 gives 05 B.
        /// </summary>
        public static string GetContentSize(long lbytesIn)
        {
            if (lbytesIn > 1024 * 1024)
                return string.Format("{0:0.00}", ((lbytesIn / 1024f) / 1024f)) + " MB";
            else if (lbytesIn > 1024)
                return string.Format("{0:0.00}", (lbytesIn / 1024f)) + " KB";
            else
                return string.Format("{0:00}", lbytesIn) + " B";
        }

        /// <summary>
        /// Divides in single-precision float before converting, so the decimal carries float
        /// rounding of about seven significant digits; 1048576 gives exactly 1.
        /// </summary>
        public static decimal GetFileSizeInMB(int lbytesIn)
        {
            return Convert.ToDecimal(((lbytesIn / 1024f) / 1024f));
        }

        /// <summary>
        /// The 00.00 format pads the whole part to two digits: 524288 bytes gives 00.50 MB, while
        /// 150 MB stays 150.00 MB.
        /// </summary>
        public static string GetContentSizeInMB(long lbytesIn)
        {
            return string.Format("{0:00.00}", ((lbytesIn / 1024f) / 1024f)) + " MB";
        }

        /// <summary>
        /// Convert.ToInt64 returns 0 for null and throws on non-numeric text, and that exception is
        /// not caught here.
        /// </summary>
        public static string GetContentSizeInMB(string strbytesIn)
        {
            long lbytesIn = Convert.ToInt64(strbytesIn);
            return string.Format("{0:00.00}", ((lbytesIn / 1024f) / 1024f)) + " MB";
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving 128
        /// characters. An exception in the try, such as a null input, is swallowed and an empty
        /// string is returned.
        /// </summary>
        public static string GetSHA512Hash(string strInput)
        {
            var strHash = new StringBuilder();
            SHA512Managed hashObj = null;
            try
            {
                hashObj = new SHA512Managed();
                byte[] hash = Encoding.UTF8.GetBytes(strInput);

                hash = hashObj.ComputeHash(hash);

                for (int i = 0; i < hash.Length; i++)
                    strHash.Append(hash[i].ToString("x2"));

            }
            catch
            {
            }
            finally
            {
                hashObj.Clear();
            }

            return strHash.ToString();
        }

        /// <summary>
        /// Same scheme as GetSHA512Hash with MD5, giving 32 hex characters.
        /// </summary>
        public static string GetMD5Hash(string strInput)
        {
            var strHash = new StringBuilder(); ;
            MD5CryptoServiceProvider hashObj = null;

            try
            {
                hashObj = new MD5CryptoServiceProvider();
                byte[] hash = Encoding.UTF8.GetBytes(strInput);

                hash = hashObj.ComputeHash(hash);

                for (int i = 0; i < hash.Length; i++)
                    strHash.Append(hash[i].ToString("x2"));

            }
            catch
            {
            }
            finally
            {
                hashObj.Clear();
            }

            return strHash.ToString();
        }

        /// <summary>
        /// Sends an HTML mail to one recipient using the workspace's MAIL_CONFIG values for CC,
        /// sender, login, password, host and SSL. It returns false without contacting a server when
        /// the recipient, sender or host is an empty string. On any send error it logs the
        /// timestamp, recipient and exception through TextLog.Error and returns false.
        /// </summary>
        public static bool sendMail(string workspaceid, string TOMailId, string usertype, string strMailSub, string strMailBody)
        {
            string strCC = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_CC");
            string strFROM = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_FROM");
            string strUSERID = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_USER");
            string strPASSWORD = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_PASSWORD");
            string strMAILHOST = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_HOST");
            if (TOMailId == string.Empty || strFROM == string.Empty || strMAILHOST == string.Empty)
                return false;

            var objSmtp = new SmtpClient();

            try
            {

                var objMailMsg = new MailMessage();

                objMailMsg.To.Add(TOMailId);

                // MailAddressCollection.Add accepts a comma-separated list, so MAIL_CC may name
                // several addresses.
                if (strCC != "")
                    objMailMsg.CC.Add(strCC);

                objMailMsg.Subject = strMailSub;
                objMailMsg.Body =  strMailBody;
                objMailMsg.IsBodyHtml = true;
                objMailMsg.From = new MailAddress(strFROM);

                string UseSSL = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_SSL");
                // SSL is turned on only when MAIL_SSL is Y in either case; other values leave the
                // SmtpClient default.
                if (UseSSL.ToUpper() == "Y")
                {
                    objSmtp.EnableSsl = true;
                }

                // Credentials are assigned even when MAIL_USER and MAIL_PASSWORD are empty.
                objSmtp.Credentials = new NetworkCredential(strUSERID, strPASSWORD);
                objSmtp.Host = strMAILHOST;

                objSmtp.Send(objMailMsg);

                return true;
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceid, "Tools", string.Format("{0} | SendMailError (user):{1} {2} {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), TOMailId, Environment.NewLine, ex.ToString()));
                return false;
            }
            finally
            {
                if (objSmtp != null)
                    objSmtp = null;
            }
        }

        /// <summary>
        /// Sender, recipient, CC, login and host come from the arguments; only MAIL_SSL is read
        /// from the workspace, and an optional file is attached. A file that cannot be opened is
        /// skipped without notice, and the mail is still sent.
        /// </summary>
        public static bool sendMail(string workspaceid, string strFROM, string strTO, string strCC, string strMailSub, string strMailBody, string strUSERID, string strPASSWORD, string strMAILHOST, string strFilePath)
        {
            if (strTO == string.Empty || strFROM == string.Empty || strMAILHOST == string.Empty)
                return false;

            var objSmtp = new SmtpClient();

            try
            {

                var objMailMsg = new MailMessage();

                objMailMsg.To.Add(strTO);

                if (strCC != "")
                    objMailMsg.CC.Add(strCC);

                objMailMsg.Subject = strMailSub;
                objMailMsg.Body = strMailBody;

                if (strFilePath != string.Empty)
                {
                    try
                    {
                        var objAttch = new Attachment(strFilePath);
                        objMailMsg.Attachments.Add(objAttch);
                    }
                    catch { }
                }

                objMailMsg.IsBodyHtml = true;
                objMailMsg.From = new MailAddress(strFROM);

                string UseSSL = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_SSL");
                if (UseSSL.ToUpper() == "Y")
                {
                    objSmtp.EnableSsl = true;
                }

                objSmtp.Credentials = new NetworkCredential(strUSERID, strPASSWORD);
                objSmtp.Host = strMAILHOST;

                objSmtp.Send(objMailMsg);

                return true;
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceid, "Tools", string.Format("{0} | SendMailError (user):{1} {2} {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), strTO, Environment.NewLine, ex.ToString()));
                return false;
            }
            finally
            {
                if (objSmtp != null)
                    objSmtp = null;
            }
        }

        /// <summary>
        /// Same as the previous overload, with an added BCC list.
        /// </summary>
        public static bool sendMail(string workspaceid, string strFROM, string strTO, string strCC, string strBCC, string strMailSub, string strMailBody, string strUSERID, string strPASSWORD, string strMAILHOST, string strFilePath)
        {
            if (strTO == string.Empty || strFROM == string.Empty || strMAILHOST == string.Empty)
                return false;

            var objSmtp = new SmtpClient();

            try
            {

                var objMailMsg = new MailMessage();

                objMailMsg.To.Add(strTO);

                if (strCC != "")
                    objMailMsg.CC.Add(strCC);

                if (strBCC != "")
                    objMailMsg.Bcc.Add(strBCC);

                objMailMsg.Subject = strMailSub;
                objMailMsg.Body = strMailBody;

                if (strFilePath != string.Empty)
                {
                    try
                    {
                        var objAttch = new Attachment(strFilePath);
                        objMailMsg.Attachments.Add(objAttch);
                    }
                    catch { }
                }

                objMailMsg.IsBodyHtml = true;
                objMailMsg.From = new MailAddress(strFROM);

                string UseSSL = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_SSL");
                if (UseSSL.ToUpper() == "Y")
                {
                    objSmtp.EnableSsl = true;
                }
                
                objSmtp.Credentials = new NetworkCredential(strUSERID, strPASSWORD);
                objSmtp.Host = strMAILHOST;

                objSmtp.Send(objMailMsg);

                return true;
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceid, "Tools", string.Format("{0} | SendMailError (user):{1} {2} {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), strTO, Environment.NewLine, ex.ToString()));
                return false;
            }
            finally
            {
                if (objSmtp != null)
                    objSmtp = null;
            }
        }

        /// <summary>
        /// Takes the port and SSL choice as arguments and does not read MAIL_SSL.
        /// </summary>
        public static bool sendMail(string workspaceid, string strFROM, string strTO, string strCC, string strMailSub, string strMailBody, string strUSERID, string strPASSWORD, string strMAILHOST, int port, bool sslReq, string strFilePath)
        {
            if (strTO == string.Empty || strFROM == string.Empty || strMAILHOST == string.Empty)
                return false;

            var objSmtp = new SmtpClient();

            try
            {

                var objMailMsg = new MailMessage();

                objMailMsg.To.Add(strTO);

                if (strCC != "")
                    objMailMsg.CC.Add(strCC);

                objMailMsg.Subject = strMailSub;
                objMailMsg.Body = strMailBody;

                if (strFilePath != string.Empty)
                {
                    try
                    {
                        var objAttch = new Attachment(strFilePath); ;
                        objMailMsg.Attachments.Add(objAttch);
                    }
                    catch { }
                }

                objMailMsg.IsBodyHtml = true;
                objMailMsg.From = new MailAddress(strFROM);

                objSmtp.Credentials = new NetworkCredential(strUSERID, strPASSWORD);
                objSmtp.Host = strMAILHOST;

                objSmtp.Port = port;
                objSmtp.EnableSsl = sslReq;

                objSmtp.Send(objMailMsg);

                return true;
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceid, "Tools", string.Format("{0} | SendMailError (user):{1} {2} {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), strTO, Environment.NewLine, ex.ToString()));
                return false;
            }
            finally
            {
                if (objSmtp != null)
                    objSmtp = null;
            }
        }

        /// <summary>
        /// Sends to BCC recipients only; no To address is set. Sender and host must be non-empty,
        /// but an empty BCC is not rejected up front. The message then has no recipients,
        /// SmtpClient.Send throws, and the error is logged with the BCC text and returned as false.
        /// </summary>
        public static bool sendMail(string workspaceid, string strFROM, string strBCC, string strMailSub, string strMailBody, string strUSERID, string strPASSWORD, string strMAILHOST, string strFilePath)
        {
            if (strFROM == string.Empty || strMAILHOST == string.Empty)
                return false;

            var objSmtp = new SmtpClient();

            try
            {

                var objMailMsg = new MailMessage();

                if (strBCC != "")
                    objMailMsg.Bcc.Add(strBCC);

                objMailMsg.Subject = strMailSub;
                objMailMsg.Body = strMailBody;

                if (strFilePath != string.Empty)
                {
                    try
                    {
                        var objAttch = new Attachment(strFilePath); ;
                        objMailMsg.Attachments.Add(objAttch);
                    }
                    catch { }
                }

                objMailMsg.IsBodyHtml = true;
                objMailMsg.From = new MailAddress(strFROM);

                string UseSSL = CacheInfo.GetConfigInnerText(workspaceid, "MAIL_CONFIG/MAIL_SSL");
                if (UseSSL.ToUpper() == "Y")
                {
                    objSmtp.EnableSsl = true;
                }

                objSmtp.Credentials = new NetworkCredential(strUSERID, strPASSWORD);
                objSmtp.Host = strMAILHOST;

                objSmtp.Send(objMailMsg);

                return true;
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceid, "Tools", string.Format("{0} | SendMailError: (BCC user):{1} {2} {3}",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), strBCC, Environment.NewLine, ex.ToString()));
                return false;
            }
            finally
            {
                if (objSmtp != null)
                    objSmtp = null;
            }
        }

        /// <summary>
        /// Reads a whole text file using StreamReader's default encoding detection. A missing or
        /// unreadable file gives an empty string.
        /// </summary>
        public static string ReadFile(string strFile)
        {
            string sOut = string.Empty;
            TextReader reader = null;

            try
            {
                reader = new StreamReader(strFile);
                sOut = reader.ReadToEnd();
                reader.Close();

                return sOut;
            }
            catch { }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return sOut;
        }

        /// <summary>
        /// Sends _cdrrecord as a string body, serialised by XmlMessageFormatter, to the MSMQ queue
        /// at _queuename, with _label as the label. Recoverable makes MSMQ keep the message on disk
        /// so it survives a service restart. Failures are logged with the queue, label, record and
        /// error text and are not rethrown, so the caller cannot tell whether the send happened.
        /// </summary>
        public static void MSMQPush(string _queuename, string _label, string _cdrrecord)
        {
            MessageQueue msgQueue = new MessageQueue();
            try
            {
                msgQueue.Path = _queuename;

                System.Messaging.Message message = new System.Messaging.Message();
                message.Label = _label;
                message.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
                message.Body = _cdrrecord;
                message.Recoverable = true;
                msgQueue.Send(message);
                message = null;
            }
            catch (Exception MsmqEx)
            {
                msgQueue = null;
                TextLog.Exception("", "Tools", string.Format("{0}|{1}|{2}|{3}", _queuename, _label, _cdrrecord, MsmqEx.Message));
            }
        }

        /// <summary>
        /// An empty fragmentNo defers to the two-argument overload. Otherwise a number shorter than
        /// LENGTH_MOBILE gets fragmentNo prepended and a longer one keeps its last LENGTH_MOBILE
        /// digits. The result is accepted only at exactly that length, when its first LENGTH_FRAG
        /// characters equal a FRAGMENTS entry. Example: with LENGTH_MOBILE 10, LENGTH_FRAG 4,
        /// fragmentNo 98 and 9812 listed, 12345678 becomes 9812345678, prefixed with the country
        /// code. Any failure, such as a number shorter than LENGTH_FRAG reaching Substring, gives
        /// an empty string.
        /// </summary>
        public static string GetValidMobileNo(string workspaceId, string mobileNo, string fragmentNo)
        {
            try
            {
                if (fragmentNo.Trim() == "")
                    return GetValidMobileNo(workspaceId, mobileNo);

                string strCountryCode = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/COUNTRYCODE");
                int iMobileLength = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/LENGTH_MOBILE").GetInt();
                int iFragLength = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/LENGTH_FRAG").GetInt();

                string[] arrFragments = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/FRAGMENTS").Split(',');

                if (mobileNo.Length < iMobileLength)
                    mobileNo = fragmentNo + mobileNo;

                if (mobileNo.Length > iMobileLength)
                    mobileNo = mobileNo.Substring(mobileNo.Length - iMobileLength);

                string strMobileFrag = mobileNo.Substring(0, iFragLength);

                foreach (string fragary in arrFragments)
                {
                    if (fragary.Trim() == "")
                        continue;

                    if (strMobileFrag == fragary.Trim())
                    {
                        if (mobileNo.Length == iMobileLength)
                            return strCountryCode + mobileNo;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Serialises objName with XmlSerializer into memory and decodes the bytes as UTF-8,
        /// matching the StreamWriter's default encoding. A null object, or a type XmlSerializer
        /// cannot handle, gives an empty string.
        /// </summary>
        public static string Serialize(object objName)
        {
            var serdata = string.Empty;
            MemoryStream smstream = null;
            TextWriter writer = null;

            try
            {
                smstream = new MemoryStream();
                writer = new StreamWriter(smstream);
                XmlSerializer smSerialize = new XmlSerializer(objName.GetType());
                smSerialize.Serialize(writer, objName);

                // XmlSerializer flushes the writer when it is done, so the stream holds the whole
                // document when it is read back.
                int length = (int)smstream.Length;
                byte[] bytes = new byte[length];
                smstream.Seek(0, SeekOrigin.Begin);
                smstream.Read(bytes, 0, length);
                serdata = Encoding.UTF8.GetString(bytes);

                return serdata;
            }
            catch
            {
                return String.Empty;
            }
            finally
            {
                if (smstream != null)
                    smstream.Close();
                if (writer != null)
                    writer.Close();
            }

        }

        /// <summary>
        /// Validates a mobile number and returns the country code plus national number, or an empty
        /// string. Steps run in order: drop a leading '+', reject empty or 000-prefixed input,
        /// require a configured MOBILENOSTARTWITH prefix, keep the last LENGTH_MOBILE digits, check
        /// digits and length, then match FRAGMENTS. Example: with COUNTRYCODE 44, LENGTH_MOBILE 10
        /// and no prefixes or fragments, "+441234567890" is cut to "1234567890" and returned as
        /// "441234567890".
        /// </summary>
        public static string GetValidMobileNo(string workspaceId, string mobileNo)
        {
            try
            {
                mobileNo = mobileNo.TrimStart('+');

                // Only this check trims. mobileNo itself keeps any spaces, which then fail the
                // digits-only test.
                if (mobileNo.Trim() == "" || mobileNo.Trim().StartsWith("000"))
                    return "";

                int iFragLength = 0;
                int iMobileLength = 0;
                int iMinMobileLength = 0;

                iMobileLength = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/LENGTH_MOBILE").GetInt();
                iFragLength = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/LENGTH_FRAG").GetInt();
                iMinMobileLength = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/MIN_LENGTH_MOBILE").GetInt();

                // An unset MIN_LENGTH_MOBILE makes the full length the minimum, so shorter numbers
                // are rejected.
                if (iMinMobileLength == 0) iMinMobileLength = iMobileLength;

                string strCountryCode = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/COUNTRYCODE").ToString();


                // The prefix test runs before truncation, on the input without its '+'. An input
                // that still carries the country code must therefore match a prefix that starts
                // with it.
                if(CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/MOBILENOSTARTWITH").Trim() != "") {
                    string sMobileNoStartWith = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/MOBILENOSTARTWITH");
                    if(!string.IsNullOrEmpty(sMobileNoStartWith.Trim())) {
                        bool bValidMNPrefix = false;
                        string[] arrMNPrefix = sMobileNoStartWith.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach(string nmbr in arrMNPrefix) {
                            if(mobileNo.StartsWith(nmbr)) {
                                bValidMNPrefix = true;
                                break;
                            }
                        }
                        if(!bValidMNPrefix)
                            return "";
                    }
                }

                // After this cut the length is at most LENGTH_MOBILE. The upper bound passed to
                // ValidateMobileno, LENGTH_MOBILE plus the country code length, only matters when
                // LENGTH_MOBILE is 0 and nothing is cut.
                if (iMobileLength > 0 && mobileNo.Length > iMobileLength)
                    mobileNo = mobileNo.Substring(mobileNo.Length - iMobileLength);

                if (!Tools.ValidateMobileno(mobileNo, iMinMobileLength, iMobileLength + strCountryCode.Length))
                    return "";

                if (CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/FRAGMENTS").ToString() != "")
                {
                    string[] strfrags = CacheInfo.GetConfigInnerText(workspaceId, "GENERAL/FRAGMENTS").ToString().Split(',');
                    foreach (string fragary in strfrags)
                    {
                        if (fragary.Trim() == "")
                            continue;

                        // && short-circuits, so Substring runs only on full-length numbers. An
                        // entry matches when the number's first LENGTH_FRAG characters start with
                        // it, so an entry shorter than LENGTH_FRAG acts as a shorter prefix. No
                        // match falls through to an empty string.
                        if (mobileNo.Length == iMobileLength && mobileNo.Substring(0, iFragLength).StartsWith(fragary))
                            return strCountryCode + mobileNo;
                    }
                }
                else
                {
                    return strCountryCode + mobileNo;
                }
            }
            catch(Exception ex) {
                TextLog.Error(workspaceId, "error", ex.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Checks the last two digits first, so 11, 12 and 13 (and 111, 212 and so on) take th. It
        /// then checks the last digit, giving 1st, 22nd, 103rd and 104th. Negative numbers give
        /// negative remainders that match no case, so -1 gives -1th.
        /// </summary>
        public static string ToOrdinal(int number)
        {
            switch (number % 100)
            {
                case 11:
                case 12:
                case 13:
                    return number.ToString() + "th";
            }

            switch (number % 10)
            {
                case 1:
                    return number.ToString() + "st";
                case 2:
                    return number.ToString() + "nd";
                case 3:
                    return number.ToString() + "rd";
            }

            return number.ToString() + "th";
        }

        /// <summary>
        /// Accepts text with exactly one colon. Only the upper limits 23 for hours and 59 for
        /// minutes are checked here, on values read with GetInt.
        /// </summary>
        public static bool IsValidTime24(string s24Time)
        {
            try
            {
                string[] sTime = s24Time.Split(':');
                if (sTime.Length != 2)
                    return false;

                int iHours = sTime[0].GetInt();
                int iMinutes = sTime[1].GetInt();

                if (iHours > 23 || iMinutes > 59)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// sRange is "start,end", and an empty end means no upper limit. start and the value are
        /// parsed as double, while end is read with GetInt and compared as that integer. "10,20"
        /// with "15.5" is true and "10," with "500" is true. A range without exactly one comma, or
        /// a value that fails to parse, gives false.
        /// </summary>
        public static bool IsInNumericRange(string sRange, string sVal)
        {
            try
            {
                int iEnd = 0;
                string[] sarrRange = sRange.Split(',');

                if (sarrRange.Length != 2)
                    return false;

                double iVal = Convert.ToDouble(sVal);
                double iStart = Convert.ToDouble(sarrRange[0]);

                if (string.IsNullOrEmpty(sarrRange[1]))
                {
                    if (iStart <= iVal)
                        return true;
                    return false;
                }
                else
                    iEnd = sarrRange[1].GetInt();

                if (iStart <= iVal && iEnd >= iVal)
                    return true;
                return false;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns false only for male (or m) paired with husband (or h), compared
        /// case-insensitively after trimming. Every other pair is true, including a null argument,
        /// which either throws into the catch or is never reached.
        /// </summary>
        public static bool IsValidRelation(string Gender, string sRelation)
        {
            bool bRetVal = true;
            try
            {
                if ((string.Compare(Gender.Trim(), "male", true) == 0 || string.Compare(Gender.Trim(), "m", true) == 0) &&
                        (string.Compare(sRelation.Trim(), "husband", true) == 0 || string.Compare(sRelation.Trim(), "h", true) == 0))
                {
                    bRetVal = false;
                }
            }
            catch { }

            return bRetVal;
        }

        /// <summary>
        /// Case-insensitive exact match against each entry. A null array is caught and gives false,
        /// and a null sValue matches a null entry.
        /// </summary>
        public static bool IsValueContains(string sValue, string[] sArrValues)
        {
            bool bRetVal = false;
            try
            {
                foreach (string u in sArrValues)
                {
                    if (string.Compare(u, sValue, true) == 0)
                    {
                        bRetVal = true;
                        break;
                    }
                }
            }
            catch { }

            return bRetVal;
        }

        /// <summary>
        /// An empty pattern accepts anything. Otherwise the pattern is used without added anchors,
        /// so a match anywhere in the value is enough. An invalid pattern or a null argument gives
        /// false through the catch.
        /// </summary>
        public static bool ValidatePattern(string val, string pattern)
        {
            try
            {
                if (pattern == string.Empty)
                    return true;

                if (!Regex.IsMatch(val, pattern))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
