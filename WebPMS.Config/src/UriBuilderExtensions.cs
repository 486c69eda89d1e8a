/*
 * Edits the query string of a UriBuilder. Each method parses the current query into a
 * NameValueCollection, then reads it or changes it. Setters rebuild the query by URL-encoding
 * every key and value and joining the pairs with "&" through ToConcatenatedString.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace WebPMS.Config
{
    public static class UriBuilderExtensions
    {

        /// <summary>
        /// Set replaces every existing value for the key. For example, "?a=1&amp;b=2" with
        /// SetQueryParam("b", "x y") becomes "a=1&amp;b=x+y", since UrlEncode writes a space as
        /// "+". An entry without a key, such as "?flag", parses with a null key and is written back
        /// as its value alone.
        /// </summary>
        public static UriBuilder SetQueryParam(this UriBuilder uri, string key, string value)
        {
            var query = uri.ParseQuery();
            query.Set(key, value);

            var q = query.AsKeyValuePairs().ToConcatenatedString(pair => pair.Key == null ? HttpUtility.UrlEncode(pair.Value) : HttpUtility.UrlEncode(pair.Key) + "=" + HttpUtility.UrlEncode(pair.Value), "&");

            uri.Query = q;
            return uri;
        }

        public static UriBuilder RemoveQueryParam(this UriBuilder uri, string key)
        {
            var query = uri.ParseQuery();
            query.Remove(key);

            var q = query.AsKeyValuePairs().ToConcatenatedString(pair => pair.Key == null ? HttpUtility.UrlEncode(pair.Value) : HttpUtility.UrlEncode(pair.Key) + "=" + HttpUtility.UrlEncode(pair.Value), "&");

            uri.Query = q;
            return uri;
        }

        /// <summary>
        /// A missing key returns an empty string, not null.
        /// </summary>
        public static string GetQueryParam(this UriBuilder uri, string key)
        {
            var query = uri.ParseQuery();

            return query[key] == null ? "" : query[key].ToString();
        }

        public static IEnumerable<KeyValuePair<string, string>> GetQueryParams(this UriBuilder uri)
        {
            var query = uri.ParseQuery();

            return query.AsKeyValuePairs();
        }

        /// <summary>
        /// Get joins repeated values with commas, so "a=1&amp;a=2" yields a single pair ("a",
        /// "1,2").
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> AsKeyValuePairs(this NameValueCollection collection)
        {
            foreach (var key in collection.AllKeys)
            {
                yield return new KeyValuePair<string, string>(key, collection.Get(key));
            }
        }


        private static NameValueCollection ParseQuery(this UriBuilder uri)
        {
            // ParseQueryString ignores the leading '?' that UriBuilder.Query includes.
            return HttpUtility.ParseQueryString(uri.Query);
        }
    }
}
