/*
 * Shortcuts for strings, XML and dictionaries. The parse and attribute readers hand straight to
 * Tools, and Encrypt hands to AES, while the node and dictionary readers turn a null input or a
 * missing entry into "".
 */
using System;
using System.Collections.Generic;
using System.Xml;
using WebPMS.Config;

namespace WebPMS.Classes
{
    public static class ExtensionMethods
    {
        public static int GetInt(this string value)
        {
            return Tools.GetInteger(value);
        }

        public static bool GetBoolean(this string value)
        {
            return Tools.GetBoolean(value);
        }

        public static bool IsNumeric(this string value)
        {
            return Tools.IsNumeric(value);
        }

        public static long UnixTimeStampUTC(this DateTime value)
        {
            // The cast drops any fraction toward zero, so 1970-01-01 00:00:01.9 UTC gives 1.
            // ToUniversalTime takes a value of unspecified kind as local time.
            return (long)(value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }

    public static class XmlHelper
    {
        public static string GetAttrValue(XmlNode node, string attribute)
        {
            return Tools.GetAttributeValue(node, attribute);
        }

        public static string GetNodeInnerText(XmlNode node, string xpath)
        {
            XmlNode child = node == null ? null : node.SelectSingleNode(xpath);
            return child == null ? string.Empty : child.InnerText;
        }
    }

    public static class DictionaryHelper
    {
        public static string GetValue(Dictionary<string, string> dictionary, string key)
        {
            string value;
            // A null dictionary, a missing key or a stored null all give "".
            return dictionary != null && dictionary.TryGetValue(key, out value) && value != null ? value : string.Empty;
        }

        public static void AddKeyValue(Dictionary<string, string> dictionary, string key, string value)
        {
            // The indexer overwrites an existing key instead of throwing as Add would.
            dictionary[key] = value;
        }
    }

    public class ClsEncryptDecrypt
    {
        public string Encrypt(string value)
        {
            return AES.Encrypt(value);
        }
    }
}
