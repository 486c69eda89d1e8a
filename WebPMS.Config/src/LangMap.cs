/*
 * Translates UI labels and content strings using two XML documents held in static fields, one for
 * common labels and one for content. The Load methods fill those fields from files named by config
 * or from default paths, and must run before lookups, which return the input unchanged while a
 * document is null. The language code comes from session or application state keyed by the
 * upper-cased workspace id, and names the XML attribute that holds the translation. Translated
 * text is passed through ampersand escaping so it can be placed in markup.
 */
using System;
using System.Web;
using System.Xml;
using System.IO;
namespace WebPMS.Config
{
    public class LangMap
    {
        public static XmlDocument xDocCommLang = null;
        public static XmlDocument xDocContLang = null;
        public static void LoadGenLangIntoCache()
        {
            try
            {
                string sCommLangFile = Classes.ShopConfig.LangConfig;

                // A non-empty COMMLANGFILE setting overrides the default path; a missing file
                // keeps the previously loaded document, and any load error is swallowed.
                if (Classes.ShopConfig.GetConfig("COMMLANGFILE") != "")
                    sCommLangFile = Classes.ShopConfig.GetConfig("COMMLANGFILE");

                if (File.Exists(sCommLangFile))
                {
                    xDocCommLang = null;
                    xDocCommLang = new XmlDocument();
                    xDocCommLang.Load(sCommLangFile);
                }

            } catch { }
        }

        public static void LoadContLangIntoCache()
        {
            try
            {
                string sContLangFile = Classes.ShopConfig.ContLangConfig;

                if (Classes.ShopConfig.GetConfig("CONTLANGFILE") != "")
                    sContLangFile = Classes.ShopConfig.GetConfig("CONTLANGFILE");

                if (File.Exists(sContLangFile))
                {
                    xDocContLang = null;
                    xDocContLang = new XmlDocument();
                    xDocContLang.Load(sContLangFile);
                }
            }
            catch { }
        }

        public static String GetTransLan(string workspaceId, String sText)
        {
            String sTranslated = sText;


            try
            {
                String sLangAlias = string.Empty;

                // The per-session language wins; the application-wide default is used only when
                // the session has none.
                if (HttpContext.Current.Session[workspaceId.ToUpper() + "_LANG_ALIAS"] != null)
                    sLangAlias = HttpContext.Current.Session[workspaceId.ToUpper() + "_LANG_ALIAS"].ToString().ToUpper();

                if (sLangAlias == string.Empty && HttpContext.Current.Application[workspaceId.ToUpper() + "_LANG"] != null)
                    sLangAlias = HttpContext.Current.Application[workspaceId.ToUpper() + "_LANG"].ToString().ToUpper();

                // Blank text, no language or no loaded document returns the input as is, skipping
                // ParseString below.
                if (!(sText.Trim() != "" && sLangAlias.Trim() != "") || xDocCommLang == null)
                    return sText;

                XmlAttribute xAttr = null;
                // Finds the first lang child of the root whose text, lower-cased with translate,
                // equals the lower-cased input; translate covers only A to Z, so only those
                // letters match regardless of case.
                XmlNode node = xDocCommLang.DocumentElement.SelectSingleNode("lang[translate(text(),'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')=" + ToXPathLiteral(sText.ToLower()) + "]");
                if (node != null)
                {
                    // Attribute lookup is case-sensitive, so both the upper-case and the
                    // lower-case attribute name are tried.
                    xAttr = node.Attributes[sLangAlias.ToUpper()];

                    if (xAttr == null)
                        xAttr = node.Attributes[sLangAlias.ToLower()];

                    if (xAttr != null && xAttr.Value.Trim() != "")
                        sTranslated = xAttr.Value.Trim();
                }

                xAttr = null;
            }
            catch { }

            // Even when a failure left the input untranslated, it still goes through ParseString.
            return ParseString(sTranslated);
        }

        private static string ToXPathLiteral(string sValue)
        {
            // XPath 1.0 literals have no escape character, so the value is quoted with whichever
            // quote it lacks. With both present it is split at each apostrophe and joined with
            // concat, e.g. it's "a" becomes concat('it',"'",'s "a"').
            if (sValue.IndexOf('\'') == -1) return "'" + sValue + "'";
            if (sValue.IndexOf('"') == -1) return "\"" + sValue + "\"";
            return "concat('" + sValue.Replace("'", "',\"'\",'") + "')";
        }


        private static String ParseString(String sString)
        {
            sString = sString.Replace("\r\n", "");
            sString = sString.Replace("%20", " ");
            // Unescaping &amp; first keeps already escaped text from doubling: "A &amp; B & C"
            // becomes "A &amp; B &amp; C".
            if (sString.IndexOf("&") != -1)
            {
                sString = sString.Replace("&amp;", "&");
                sString = sString.Replace("&", "&amp;");
            }
            return sString;
        }

        public static Boolean IsNumeric(string sVal)
        {
            try
            {
                
                // -1 is treated as not numeric; anything Int32.Parse rejects, such as null,
                // decimals or 99999999999, also returns false.
                if (sVal == "-1")
                {
                    return false;
                }
                Int32.Parse(sVal);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public static String GetContentTransLan(string workspaceId, String sNode, String sText)
        {
            String sTranslated = sText;

            try
            {
                String sLangAlias = string.Empty;
                // Unlike GetTransLan, only the application-wide language is used here, never the
                // session one.
                if (HttpContext.Current.Application[workspaceId.ToUpper() + "_LANG"] == null) return sText;

                sLangAlias = HttpContext.Current.Application[workspaceId.ToUpper() + "_LANG"].ToString().ToUpper();
                if ((sLangAlias.Trim() != "" &&
                    sNode != "" &&
                    sText.Trim() != "") &&
                    xDocContLang != null)
                {
                    // Numeric text or a numeric node name passes through untouched without any
                    // lookup.
                    if (IsNumeric(sText) || IsNumeric(sNode))
                        return sText;

                    // The upper-cased node name is looked up as a direct child of ROOT; the
                    // attribute named by the language code holds the text.
                    XmlNode node = xDocContLang.SelectSingleNode("ROOT/" + sNode.ToUpper());
                    if (node != null)
                    {
                        XmlAttribute xAttr = node.Attributes[sLangAlias];
                        if (xAttr != null && xAttr.Value.Trim().Length > 0)
                            sTranslated = xAttr.Value.Trim();
                    }

                    // Ampersands are normalised as in ParseString whether or not a translation was
                    // found.
                    if (sTranslated.IndexOf("&") != -1)
                    {
                        sTranslated = sTranslated.Replace("&amp;", "&");
                        sTranslated = sTranslated.Replace("&", "&amp;");
                    }
                }
            }
            catch
            {
            }
            return sTranslated;
        }

        public static String GetContentDescTransLan(string workspaceId, String sNode, String sText)
        {
            String sTranslated = sText;

            try
            {
                String sLangAlias = string.Empty;
                if (HttpContext.Current.Application[workspaceId.ToUpper() + "_LANG"] == null) return sText;

                sLangAlias = HttpContext.Current.Application[workspaceId.ToUpper() + "_LANG"].ToString().ToUpper();
                if ((sLangAlias.Trim() != "" &&
                    sNode != "" &&
                    sText.Trim() != "") &&
                    xDocContLang != null)
                {
                    if (IsNumeric(sText) || IsNumeric(sNode))
                    {
                        return sText;
                    }

                    XmlNode node = xDocContLang.SelectSingleNode("ROOT/" + sNode.ToUpper());
                    if (node != null)
                    {

                        // Same lookup as GetContentTransLan, but the text comes from the attribute
                        // named by the language code plus _DETTEXT.
                        XmlAttribute xAttr = node.Attributes[sLangAlias + "_DETTEXT"];
                        if (xAttr != null && xAttr.Value.Trim().Length > 0)
                        {
                            sTranslated = xAttr.Value.Trim();
                        }
                    }

                    if (sTranslated.IndexOf("&") != -1)
                    {
                        sTranslated = sTranslated.Replace("&amp;", "&");
                        sTranslated = sTranslated.Replace("&", "&amp;");
                    }
                }
            }
            catch
            {
            }
            return sTranslated;
        }
    }
}
