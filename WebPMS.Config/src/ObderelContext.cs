/*
 * Builds one context object per web request and keeps it in HttpContext.Current.Items, so every
 * caller in the same request shares it. The private constructor fills it in a fixed order:
 * LoadDefault resolves page, folder, workspace and language, GetUADetails classifies the user
 * agent, and SetIP reads the client IP, whose header list depends on the IsMobileDevice flag set
 * just before. Each step swallows its own exceptions, so a failure leaves the constructor's
 * defaults or whatever was set before it. SetPageName can overwrite the page name later in the
 * request.
 */
using System;
using System.Web;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Resources;
using System.Web.Configuration;
using System.Xml.Xsl;
using System.Data.SqlClient;
using System.Xml.Serialization;  

using System.Net.Mail;
using WebPMS.Classes;




namespace WebPMS.Config
{
    #region Classes

    public class ObderelContext
    {
        /// <summary>
        /// Items only lives for one request, so each request gets its own context under this key.
        /// </summary>
        private const string KEY = "OBDEREL_CONTEXT";

        /// <summary>
        /// Lazily creates the context on first read in a request; later reads in that request
        /// return the same object. HttpContext.Current must be non-null here.
        /// </summary>
        public static ObderelContext Instance
        {
            get
            {
                if (HttpContext.Current.Items[KEY] == null)
                    HttpContext.Current.Items[KEY] = new ObderelContext();
                return HttpContext.Current.Items[KEY] as ObderelContext;
            }
        }

        /// <summary>
        /// Null or empty names are ignored and any exception is swallowed. If no context exists
        /// yet, creating it here runs the full detection in the constructor first.
        /// </summary>
        public static void SetPageName(string pgName)
        {
            try
            {
                if (string.IsNullOrEmpty(pgName))
                    return;

                if (HttpContext.Current.Items[KEY] == null)
                    HttpContext.Current.Items[KEY] = new ObderelContext();

                // Lower-cases the name, strips every ".aspx" and ".pg", then appends ".aspx":
                // "Home.PG" and "home.aspx" both become "home.aspx". LoadDefault uses the same
                // rule.
                pgName = pgName.ToLower().Replace(".aspx", "").Replace(".pg", "") + ".aspx";
                ObderelContext context = HttpContext.Current.Items[KEY] as ObderelContext;
                context.PageName = pgName;
                HttpContext.Current.Items[KEY] = context;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Defaults are set before detection so that any step that throws leaves these values.
        /// SetIP must follow GetUADetails, because it picks its header list from IsMobileDevice.
        /// </summary>
        private ObderelContext()
        {
            IsApp = false;
            Channel = "WEB";
            OS = "other";
            FolderName = string.Empty;
            IsMobileDevice = false;
            IsIPinRange = true;
            UserAgentID = "0";
            UserAgentDesc = "Mozilla";
            UserAgentName = "Mozilla";
            LoadDefault();
            GetUADetails();
            SetIP();
            ExtRefID = Classes.ShopConfig.GetUniqueLongId();
        }

        public string SessionId { get; private set; }
        public string Workspace { get; private set; }
        public string FolderName { get; private set; }
        public string LangId { get; private set; }
        public string LangAlias { get; private set; }
        public string PageName { get; private set; }
        public string IP { get; private set; }
        public string IPCountryCode { get; private set; }
        public bool IsIPinRange { get; private set; }
        public Classes.LoggedUser User { get; private set; }
        public bool IsApp { get; private set; }
        public bool IsMobileDevice { get; private set; }
        public bool IsHighEnd { get; private set; }
        public bool IsLowEnd { get; private set; }
        public string UserAgentID { get; private set; }
        public string UserAgentName { get; private set; }
        public string UserAgentDesc { get; private set; }
        public string Channel { get; private set; }
        public string OS { get; private set; }
        public string OSVersion { get; private set; }
        public string OSVersionID { get; private set; }
        public ulong ExtRefID { get; private set; }

        public void SetContext()
        {
        }

        /// <summary>
        /// Runs the user-agent libraries only when SET_UA_INFO is true; otherwise the constructor's
        /// defaults stay. Mobile devices switch Channel to "WAP" and take their ID, description, OS
        /// version and high/low-end level from the library.
        /// </summary>
        private void GetUADetails()
        {
            try
            {
                if (Classes.ShopConfig.Get("SET_UA_INFO").GetBoolean())
                {
                    UserAgentName = new Libraries.UserAgentLibrary.UserAgentHandler().GetUserAgent(HttpContext.Current.Request.UserAgent);
                    Libraries.UALibrary.clsUserAgentAttributes uaAttributes = new Libraries.UALibrary.clsUserAgentAttributes("OBDEREL" + Classes.ShopConfig.AppID);
                    IsMobileDevice = uaAttributes.IsMobileDevice();
                    if (IsMobileDevice)
                    {
                        Channel = "WAP";
                        Libraries.UALibrary.clsUserAgentAttributes uaDetails = uaAttributes.GetUAAttributes(UserAgentName, HttpContext.Current.Request);
                        UserAgentID = uaDetails.UserAgentID;
                        UserAgentDesc = uaDetails.UserAgentDesc;
                        OSVersionID = uaDetails.OSVersionID;
                        OSVersion = uaDetails.GetOSVersion(HttpContext.Current.Request.UserAgent, "");

                        // The first match wins, in the order android, windows, ios; an OS version
                        // matching none leaves OS as "other".
                        if (OSVersion.ToLower().IndexOf("android") > -1)
                            OS = "android";
                        else if (OSVersion.ToLower().IndexOf("windows") > -1)
                            OS = "windows";
                        else if (OSVersion.ToLower().IndexOf("ios") > -1)
                            OS = "ios";

                        if (uaDetails != null)
                        {
                            // Levels H, M and J mark high-end and L marks low-end; any other level
                            // sets neither flag.
                            switch (uaDetails.UALevel.ToUpper())
                            {
                                case "H":
                                case "M":
                                case "J":
                                    IsHighEnd = true;
                                    break;
                                case "L":
                                    IsLowEnd = true;
                                    break;
                            }
                        }
                        uaDetails = null;
                    }
                    uaAttributes = null;
                }
            }
            catch
            {
            }
            finally
            {
                // Runs in finally, so even when SET_UA_INFO is off or detection threw, a non-empty
                // X-OS header sets OS to that header value, the channel to "WAP" and IsApp to
                // true.
                if (HttpContext.Current.Request.Headers["X-OS"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request.Headers["X-OS"].ToString()))
                {
                    OS = HttpContext.Current.Request.Headers["X-OS"].ToString();
                    Channel = "WAP";
                    IsApp = true;
                }
            }
        }

        /// <summary>
        /// With APPLY_URLREWRITE on, page, folder, language and workspace come from the pg, fn,
        /// lang and ws query values. Otherwise they come from the path: for "/shop/MOBI/cart.aspx"
        /// PageName is "cart.aspx" and the last folder is "MOBI"; if CacheInfo.IsWorkspace accepts
        /// it, it becomes Workspace, else it becomes FolderName and the folder above it, "SHOP",
        /// becomes Workspace.
        /// </summary>
        private void LoadDefault()
        {
            try
            {
                if (Classes.ShopConfig.Get("APPLY_URLREWRITE").GetBoolean())
                {
                    PageName = ReqUrl.QueryString("pg").ToLower();
                    if (ReqUrl.QueryString("fn") != "")
                        FolderName = ReqUrl.QueryString("fn");
                    if (ReqUrl.QueryString("lang") != "")
                        LangId = ReqUrl.QueryString("lang");
                    if (ReqUrl.QueryString("ws") != "")
                        Workspace = ReqUrl.QueryString("ws");
                }
                else
                {
                    PageName = Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath.ToString());
                    // On Windows, GetDirectoryName returns backslashes, so they are turned back
                    // into '/' before splitting on the last '/'.
                    string folderPath = Path.GetDirectoryName(HttpContext.Current.Request.Url.AbsolutePath.ToString()).TrimEnd('/').Replace("\\", "/");
                    if (CacheInfo.IsWorkspace(folderPath.Substring(folderPath.LastIndexOf('/') + 1).ToUpper()))
                        Workspace = folderPath.Substring(folderPath.LastIndexOf('/') + 1).ToUpper();
                    else
                    {
                        FolderName = folderPath.Substring(folderPath.LastIndexOf('/') + 1).ToUpper();
                        folderPath = folderPath.Substring(0, folderPath.LastIndexOf('/'));
                        Workspace = folderPath.Substring(folderPath.LastIndexOf('/') + 1).ToUpper();
                    }
                }

                // Fallbacks in order: the "ws" request item, then the DEFAULT_WS setting.
                if (string.IsNullOrEmpty(Workspace))
                {
                    if (HttpContext.Current.Items["ws"] != null)
                        Workspace = HttpContext.Current.Items["ws"].ToString();
                    if (string.IsNullOrEmpty(Workspace))
                        Workspace = Classes.ShopConfig.Get("DEFAULT_WS");
                }

                Workspace = AppBeginReq.GetNonHtml5Workspace(Workspace);

                if (string.IsNullOrEmpty(LangId))
                {
                    if (HttpContext.Current.Items["lang"] != null)
                    {
                        // Values shorter than four characters are treated as short codes and
                        // mapped through config, so "en" reads LANG_CODE_EN; longer values are
                        // used as the language id directly. DEFAULT_LANG applies when neither
                        // gives a value.
                        if (HttpContext.Current.Items["lang"].ToString().Length < 4)
                            LangId = Classes.ShopConfig.Get("LANG_CODE_" + HttpContext.Current.Items["lang"].ToString().ToUpper());
                        else
                            LangId = HttpContext.Current.Items["lang"].ToString();
                    }
                    if (string.IsNullOrEmpty(LangId))
                        LangId = Classes.ShopConfig.Get("DEFAULT_LANG");
                }

                if (string.IsNullOrEmpty(PageName) && HttpContext.Current.Items["pg"] != null)
                    PageName = HttpContext.Current.Items["pg"].ToString();

                // An empty page or any page named "default", whatever its extension, is replaced
                // by DEFAULT_PAGE_<WORKSPACE> when that setting is non-empty.
                if (string.IsNullOrEmpty(PageName) || Path.GetFileNameWithoutExtension(PageName).ToLower().Equals("default"))
                {
                    if (!string.IsNullOrEmpty(Classes.ShopConfig.GetConfig("DEFAULT_PAGE_" + Workspace.ToUpper())))
                        PageName = Classes.ShopConfig.GetConfig("DEFAULT_PAGE_" + Workspace.ToUpper());
                }

                if (!string.IsNullOrEmpty(PageName))
                    PageName = PageName.ToLower().Replace(".aspx", "").Replace(".pg", "") + ".aspx";

                // The alias is stored in session under "<WORKSPACE>_LANG_ALIAS", for example
                // "MOBI_LANG_ALIAS". Failures here, such as a missing session, are ignored without
                // undoing anything resolved above.
                try
                {
                    LangAlias = Classes.ShopConfig.Get("LANG_ALIAS_" + LangId.ToUpper());
                    if (!string.IsNullOrEmpty(LangAlias))
                        HttpContext.Current.Session[Workspace.ToUpper() + "_LANG_ALIAS"] = LangAlias;
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// IP_HDR_KEY or IP_HDR_KEY_MOBILE holds a comma-separated list of header names. The first
        /// header with a non-empty value supplies the IP as-is, and blank names are skipped.
        /// Without one, UserHostAddress is used.
        /// </summary>
        private void SetIP()
        {
            try
            {
                string headerKeys = IsMobileDevice ? Classes.ShopConfig.Get("IP_HDR_KEY_MOBILE") : Classes.ShopConfig.Get("IP_HDR_KEY");
                if (!string.IsNullOrEmpty(headerKeys))
                {
                    foreach (string headerKey in headerKeys.Split(','))
                    {
                        if (string.IsNullOrEmpty(headerKey))
                            continue;

                        if (HttpContext.Current.Request.Headers[headerKey] != null)
                        {
                            if (!string.IsNullOrEmpty(HttpContext.Current.Request.Headers[headerKey]))
                            {
                                IP = HttpContext.Current.Request.Headers[headerKey].ToString();
                                break;
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(IP))
                    IP = HttpContext.Current.Request.UserHostAddress;
            }
            catch
            {
            }
            finally
            {
                // Runs in finally, so the country lookup and the range check happen even if header
                // reading threw.
                GetIPCountryCode();
                IsIPinRange = IPRangeCheck.IsAllowed(IP);
            }
        }

        /// <summary>
        /// Looks up a country code only when GEOIP_DAT_PATH is non-empty and an IP is known;
        /// otherwise IPCountryCode stays null.
        /// </summary>
        private void GetIPCountryCode()
        {
            try
            {
                if (Classes.ShopConfig.Get("GEOIP_DAT_PATH") != "" && !string.IsNullOrEmpty(IP))
                {
                    GetGeoIPDetails.GetGeoIPInfo geoInfo = new GetGeoIPDetails.GetGeoIPInfo();
                    IPCountryCode = geoInfo.GetCountryCode(IP);
                    geoInfo = null;
                }
            }
            catch
            {
            }
        }

        public string IISLog { get; private set; }

        /// <summary>
        /// Adds the text to the web server's log entry for the current request. Empty text is
        /// ignored, and errors such as a missing context are swallowed.
        /// </summary>
        public static void AppendToLog(string logmsg)
        {
            try
            {
                if (string.IsNullOrEmpty(logmsg))
                    return;
                HttpContext.Current.Response.AppendToLog(logmsg);
            }
            catch
            {
            }
        }
    }

    #endregion

}
