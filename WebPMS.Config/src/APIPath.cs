/*
 * Resolves URLs and per-domain settings from the XML file at ShopConfig.UrlConfigXml, keeping the
 * parsed document in a static field shared by all callers. Every public lookup first calls
 * LoadDocument, which reparses the file only when no CacheDependency exists yet or the file has
 * changed since the last load. URL lookups join a base path from URL_PATH with a fragment from
 * URL_CONFIG. Domain lookups pick the DOMAIN entry that matches the current request host and fall
 * back to the one with ID 'default'. Errors inside lookups are swallowed and give an empty string
 * or null.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.IO;
using System.Xml;
using WebPMS.Classes;

namespace WebPMS.Config
{
    public sealed class APIPath
    {
        public static XmlDocument xDocAPI = new XmlDocument();
        /// <summary>
        /// Watches the config file for changes; null means the document has not been loaded
        /// successfully yet.
        /// </summary>
        public static CacheDependency CHAPI = null;

        private static void LoadDocument()
        {
            try
            {
                // If loading throws, CHAPI stays null, so the next call tries again. If the file
                // does not exist, the previous document is kept.
                if (CHAPI == null || CHAPI.HasChanged)
                {
                    if (File.Exists(ShopConfig.UrlConfigXml))
                    {
                        CHAPI = null;
                        xDocAPI = null;
                        xDocAPI = new XmlDocument();
                        xDocAPI.Load(ShopConfig.UrlConfigXml);
                        // The dependency starts at the current time, so HasChanged becomes true
                        // only for file writes made after this load.
                        CHAPI = new CacheDependency(ShopConfig.UrlConfigXml, DateTime.Now);
                    }
                }
            }
            catch { }
        }

        public static string GetUrl(string urlType)
        {
            // An empty workspace id always sends this overload to the XML file rather than to
            // per-workspace settings.
            return GetUrl("", urlType);
        }
        public static string GetUrl(string workspaceId, string urlType)
        {
            // With USE_WS_SETTINGS on and a workspace given, the value comes from CacheInfo and
            // the XML file is not read.
            if (ShopConfig.Get("USE_WS_SETTINGS").GetBoolean() && !string.IsNullOrEmpty(workspaceId)) return CacheInfo.GetConfigInnerText(workspaceId, urlType);
            else
            {
                string URL = string.Empty;
                try
                {
                    LoadDocument();
                    if (xDocAPI == null) return string.Empty;

                    // Element names are upper case, so urlType "login" looks up URL_CONFIG/LOGIN.
                    XmlNode node = xDocAPI.DocumentElement.SelectSingleNode("URL_CONFIG/" + urlType.ToUpper());
                    if (node == null) return string.Empty;

                    // The optional TYPE attribute names a URL_PATH child whose text is put in
                    // front. For example, TYPE "api" with URL_PATH/API text "/svc" and node text
                    // "/login" gives "/svc/login". Without TYPE or a matching base, only the node
                    // text is returned.
                    string urlBasePath = XmlHelper.GetAttrValue(node, "TYPE");
                    if (!string.IsNullOrEmpty(urlBasePath))
                    {
                        XmlNode urlBase = xDocAPI.DocumentElement.SelectSingleNode("URL_PATH/" + urlBasePath.ToUpper());
                        if (urlBase != null) URL = urlBase.InnerText.Trim();
                    }

                    URL += node.InnerText.Trim();
                }
                catch { }
                return URL;
            }
        }

        public static string GetDomainConfigNodeValue(string sNode)
        {
            string retVal = "";
            try
            {
                LoadDocument();
                if (xDocAPI == null) return string.Empty;

                sNode = sNode.Trim().ToUpper();
                string sHost = HttpContext.Current.Request.Url.Host.ToLower().Replace("www.", "");

                XmlNode node = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='" + sHost + "']/" + sNode);
                if (node == null)
                {
                    // Falls back to the DOMAIN whose ID is 'default' when the host has no entry of
                    // its own.
                    node = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='default']/" + sNode);
                }
                if (node != null)
                {
                    retVal = node.InnerText.Trim();
                }
                return retVal;
            }
            catch { return ""; }
        }

        public static XmlNode GetDomainConfigNode(string sNode)
        {
            XmlNode retVal = null;
            try
            {
                LoadDocument();
                if (xDocAPI == null) return null;

                sNode = sNode.Trim().ToUpper();
                string sHost = HttpContext.Current.Request.Url.Host.ToLower().Replace("www.", "");

                // The returned node belongs to the shared cached document, so changes a caller
                // makes to it are seen by every later lookup until the file is reloaded.
                XmlNode entry = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='" + sHost + "']/" + sNode);
                if (entry == null)
                {
                    entry = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='default']/" + sNode);
                }
                if (entry != null)
                    retVal = entry;

                entry = null;

                return retVal;
            }
            catch { return null; }
        }

        public static string GetDomainConfigAttrValue(string sNode, string Attr)
        {
            try
            {
                LoadDocument();
                if (xDocAPI == null) return string.Empty;

                sNode = sNode.Trim().ToUpper();
                string sHost = HttpContext.Current.Request.Url.Host.ToLower().Replace("www.", "");

                XmlNode node = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='" + sHost + "']/" + sNode);
                if (node == null)
                {
                    node = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='default']/" + sNode);
                }
                // Returns the trimmed attribute from the host node or the default node; a missing
                // node or any error gives "".
                if (node != null) return XmlHelper.GetAttrValue(node, Attr).Trim();
            }
            catch { }
            return "";
        }
    }
}
