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
        public static CacheDependency CHAPI = null;

        private static void LoadDocument()
        {
            try
            {
                if (CHAPI == null || CHAPI.HasChanged)
                {
                    if (File.Exists(ShopConfig.UrlConfigXml))
                    {
                        CHAPI = null;
                        xDocAPI = null;
                        xDocAPI = new XmlDocument();
                        xDocAPI.Load(ShopConfig.UrlConfigXml);
                        CHAPI = new CacheDependency(ShopConfig.UrlConfigXml, DateTime.Now);
                    }
                }
            }
            catch { }
        }

        public static string GetUrl(string urlType)
        {
            return GetUrl("", urlType);
        }
        public static string GetUrl(string workspaceId, string urlType)
        {
            if (ShopConfig.Get("USE_WS_SETTINGS").GetBoolean() && !string.IsNullOrEmpty(workspaceId)) return CacheInfo.GetConfigInnerText(workspaceId, urlType);
            else
            {
                string URL = string.Empty;
                try
                {
                    LoadDocument();
                    if (xDocAPI == null) return string.Empty;

                    XmlNode XmlNode = xDocAPI.DocumentElement.SelectSingleNode("URL_CONFIG/" + urlType.ToUpper());
                    if (XmlNode == null) return string.Empty;

                    string urlBasePath = XmlHelper.GetAttrValue(XmlNode, "TYPE");
                    if (!string.IsNullOrEmpty(urlBasePath))
                    {
                        XmlNode urlBase = xDocAPI.DocumentElement.SelectSingleNode("URL_PATH/" + urlBasePath.ToUpper());
                        if (urlBase != null) URL = urlBase.InnerText.Trim();
                    }

                    URL += XmlNode.InnerText.Trim();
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

                XmlNode XmlNode = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='" + sHost + "']/" + sNode);
                if (XmlNode == null)
                {
                    XmlNode = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='default']/" + sNode);
                }
                if (XmlNode != null)
                {
                    retVal = XmlNode.InnerText.Trim();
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

                XmlNode XmlNode = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='" + sHost + "']/" + sNode);
                if (XmlNode == null)
                {
                    XmlNode = xDocAPI.DocumentElement.SelectSingleNode("DOMAIN_SETTINGS/DOMAIN[@ID='default']/" + sNode);
                }
                if (XmlNode != null) return XmlHelper.GetAttrValue(XmlNode, Attr).Trim();
            }
            catch { }
            return "";
        }
    }
}
