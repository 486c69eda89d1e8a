using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Web.Hosting;

namespace WebPMS.Classes
{
    /// <summary>
    /// Application settings from the appSettings section of web.config. A missing key reads as "".
    /// </summary>
    public static class ShopConfig
    {
        private static long uniqueId = DateTime.UtcNow.Ticks;

        public static string Get(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }

        public static string GetConfig(string key)
        {
            return Get(key);
        }

        public static string AppID { get { return Get("APPID"); } }
        public static string OPSPID { get { return Get("OPSPID"); } }
        public static bool IsLive { get { return Get("IS_LIVE").GetBoolean(); } }
        public static string BaseUrl { get { return Get("BASE_URL"); } }
        public static string DataUrl { get { return Get("DATA_URL"); } }
        public static string RewritePath { get { return Get("REWRITE_PATH"); } }
        public static string UrlConfigXml { get { return MapPath(Get("URL_CONFIG_XML")); } }
        public static string LangConfig { get { return MapPath(Get("LANG_CONFIG_XML")); } }
        public static string ContLangConfig { get { return MapPath(Get("CONTLANG_CONFIG_XML")); } }

        /// <summary>DEFAULT_CONNECTION_LIMIT when it is a positive number, else the current limit.</summary>
        public static int DefaultConnectionLimit
        {
            get
            {
                int limit = Get("DEFAULT_CONNECTION_LIMIT").GetInt();
                return limit > 0 ? limit : System.Net.ServicePointManager.DefaultConnectionLimit;
            }
        }

        /// <summary>ASSET_URL_{WORKSPACE} when set, else ASSET_URL.</summary>
        public static string AssetUrl(string workspaceId)
        {
            string url = Get("ASSET_URL_" + (workspaceId ?? string.Empty).ToUpper());
            return url != string.Empty ? url : Get("ASSET_URL");
        }

        /// <summary>The pages XML of a workspace: PAGES_XML with !WS! standing for the workspace.</summary>
        public static string Pages(string workspaceId)
        {
            return MapPath(Get("PAGES_XML").Replace("!WS!", workspaceId.Trim()));
        }

        public static ulong GetUniqueLongId()
        {
            return (ulong)Interlocked.Increment(ref uniqueId);
        }

        /// <summary>A relative file setting is taken from the site root (the test run's folder outside a host).</summary>
        internal static string MapPath(string path)
        {
            if (path == string.Empty || Path.IsPathRooted(path)) return path;
            return Path.Combine(HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}
