// Stand-in for the product maker's user-agent libraries (Libraries.UserAgentLibrary and
// Libraries.UALibrary) and their device database, which cannot be had.
// The parsing is handed to the UAParser package.
using System.Web;
using UAParser;

namespace Libraries.UserAgentLibrary
{
    public class UserAgentHandler
    {
        /// <summary>The browser family and major version, or "" for no user agent.</summary>
        public string GetUserAgent(string userAgent)
        {
            if (string.IsNullOrEmpty(userAgent)) return string.Empty;
            UserAgent ua = Parser.GetDefault().ParseUserAgent(userAgent);
            return string.IsNullOrEmpty(ua.Major) ? ua.Family : ua.Family + " " + ua.Major;
        }
    }
}

namespace Libraries.UALibrary
{
    public class clsUserAgentAttributes
    {
        private readonly string appKey;

        public clsUserAgentAttributes(string appKey)
        {
            this.appKey = appKey;
        }

        public string UserAgentID { get; private set; }
        public string UserAgentDesc { get; private set; }
        public string OSVersionID { get; private set; }
        public string UALevel { get; private set; }

        /// <summary>True when the current request's user agent names a handheld device.</summary>
        public bool IsMobileDevice()
        {
            string userAgent = HttpContext.Current == null ? null : HttpContext.Current.Request.UserAgent;
            if (string.IsNullOrEmpty(userAgent)) return false;
            ClientInfo client = Parser.GetDefault().Parse(userAgent);
            return !client.Device.IsSpider && client.Device.Family != "Other";
        }

        public clsUserAgentAttributes GetUAAttributes(string userAgentName, HttpRequest request)
        {
            ClientInfo client = Parser.GetDefault().Parse(request.UserAgent ?? string.Empty);
            string os = client.OS.Family.ToLower();
            return new clsUserAgentAttributes(appKey)
            {
                UserAgentID = (client.Device.Brand + " " + client.Device.Model).Trim(),
                UserAgentDesc = (client.Device.Family + " " + userAgentName).Trim(),
                OSVersionID = client.OS.Major ?? string.Empty,
                UALevel = os == "android" || os == "ios" || os.StartsWith("windows phone") ? "H" : "L"
            };
        }

        public string GetOSVersion(string userAgent, string defaultVersion)
        {
            OS os = Parser.GetDefault().ParseOS(userAgent ?? string.Empty);
            if (os.Family == "Other") return defaultVersion;
            return string.IsNullOrEmpty(os.Major) ? os.Family : os.Family + " " + os.Major;
        }
    }
}
