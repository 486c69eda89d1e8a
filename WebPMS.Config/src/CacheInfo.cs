/*
 * Answers settings lookups from XML files named by ShopConfig settings, and reads the signed-in
 * user and the language from the ASP.NET session. Every XML lookup goes through SelectNode.
 * SelectNode parses a file once, keeps it in a shared dictionary under a lock, and parses it again
 * when its CacheDependency reports a change. A missing node, a missing file or a failed load all
 * come back as an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WebPMS.Classes;
using System.Web;
using System.Web.Caching;
using System.Xml;

namespace WebPMS.Config
{
    /// <summary>
    /// Reads the settings XML files, reloading a file when it changes, and the request's session.
    /// </summary>
    public static class CacheInfo
    {
        /// <summary>Session key under which the sign-in page stores the LoggedUser.</summary>
        public const string LoggedUserKey = "LOGGED_USER";

        /// <summary>
        /// Keyed by the mapped file path; each entry pairs the parsed document with the dependency
        /// that tells when to reload it.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<XmlDocument, CacheDependency>> documents = new Dictionary<string, KeyValuePair<XmlDocument, CacheDependency>>();

        /// <summary>Inner text at xpath in the workspace's settings XML (WS_SETTINGS_XML, !WS! for the workspace), "" when absent.</summary>
        public static string GetConfigInnerText(string workspaceId, string xpath)
        {
            // A null workspace becomes "", which removes "!WS!"; workspace "shop" turns
            // "!WS!_settings.xml" into "SHOP_settings.xml".
            XmlNode node = SelectNode(ShopConfig.MapPath(ShopConfig.Get("WS_SETTINGS_XML").Replace("!WS!", (workspaceId ?? string.Empty).ToUpper())), xpath);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        /// <summary>Inner text at xpath in the application settings XML (APP_SETTINGS_XML), "" when absent.</summary>
        public static string GetConfigNodeValue(string xpath)
        {
            XmlNode node = SelectNode(ShopConfig.MapPath(ShopConfig.Get("APP_SETTINGS_XML")), xpath);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        public static string GetConfigAttrValue(string xpath, string attribute)
        {
            XmlNode node = SelectNode(ShopConfig.MapPath(ShopConfig.Get("APP_SETTINGS_XML")), xpath);
            return node == null ? string.Empty : XmlHelper.GetAttrValue(node, attribute);
        }

        public static LoggedUser GetLoggedUser()
        {
            // Outside a request, or on a page without session state, there is no user, so the
            // result is null.
            if (HttpContext.Current == null || HttpContext.Current.Session == null) return null;
            return HttpContext.Current.Session[LoggedUserKey] as LoggedUser;
        }

        public static bool IsWorkspace(string name)
        {
            // ENABLE_WORKSPACES is matched as ",NAME," ignoring case, so the list needs commas at
            // both ends too: ",SHOP,NEWS," matches "news", but "SHOP,NEWS" matches neither name.
            return !string.IsNullOrEmpty(name) && ShopConfig.Get("ENABLE_WORKSPACES").ToUpper().IndexOf("," + name.ToUpper() + ",") > -1;
        }

        /// <summary>The language id kept in the session under {WORKSPACE}_LANGID, else the request's.</summary>
        public static string GetLanguageSession(string workspaceId)
        {
            // Needs a current HttpContext; a missing session or a blank stored value falls back to
            // ObderelContext.Instance.LangId.
            object langId = HttpContext.Current.Session == null ? null : HttpContext.Current.Session[(workspaceId ?? string.Empty).ToUpper() + "_LANGID"];
            return langId != null && langId.ToString() != string.Empty ? langId.ToString() : ObderelContext.Instance.LangId;
        }

        private static XmlNode SelectNode(string file, string xpath)
        {
            try
            {
                XmlDocument document = null;
                lock (documents)
                {
                    KeyValuePair<XmlDocument, CacheDependency> entry;
                    // The parsed document is reused until the file changes; a changed or unseen
                    // file is loaded again only if it still exists, otherwise the result is null.
                    if (documents.TryGetValue(file, out entry) && !entry.Value.HasChanged)
                        document = entry.Key;
                    else if (File.Exists(file))
                    {
                        document = new XmlDocument();
                        document.Load(file);
                        // The dependency watches the file from the load time on, so the next edit
                        // marks this entry stale.
                        documents[file] = new KeyValuePair<XmlDocument, CacheDependency>(document, new CacheDependency(file, DateTime.Now));
                    }
                }
                return document == null ? null : document.DocumentElement.SelectSingleNode(xpath);
            }
            catch
            {
                return null;
            }
        }
    }
}
