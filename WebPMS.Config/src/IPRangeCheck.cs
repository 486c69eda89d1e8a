/*
 * Decides whether a client IP address may proceed. It first checks the address against inclusive
 * ranges read from one text file, and failing that against single addresses read from a second
 * file. Both files are named by config keys and parsed into application state, each with its own
 * CacheDependency. They are read again when the stored copy or its dependency is missing or the
 * dependency reports a change. IsAllowed drives the check, and IPAddressCheck compares one address
 * with one range byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using System.Net.Sockets;
using WebPMS.Classes;
using System.Net;
using System.Data;
using System.IO;

namespace WebPMS.Config
{
    /// <summary>
    /// Check for IP Locking
    /// </summary>

    public static class IPRangeCheck
    {       
        /// <summary>
        /// Dependency on the range file, shared by all requests and replaced on each reload; its
        /// HasChanged flag triggers the next reload.
        /// </summary>
        public static CacheDependency IncludeIPChache = null;
        public static CacheDependency ExcludeIPChache = null;
        /// <summary>
        /// Checks if given ip is allowed
        /// </summary>
        /// <param name="sIPCheck"></param>
        /// <returns></returns>
        public static bool IsAllowed(string sIPCheck)
        {
            bool bIsAllowed = true;
            try
            {
                // With the feature switched off every address is allowed and no file is touched.
                if (!ShopConfig.GetConfig("ENABLE_IPRANGE_CHECK").GetBoolean())
                {
                    return true;
                }

                Dictionary<string, string> dictIPRange = LoadIPAddress();
                // No ranges loaded leaves the default true, so the second list is consulted only
                // when ranges exist and none contains the address.
                if (dictIPRange != null && dictIPRange.Count > 0)
                {
                    bIsAllowed = false;
                    foreach (KeyValuePair<string, string> addr in dictIPRange)
                    {
                        System.Net.IPAddress lower = IPAddress.Parse(addr.Key);
                        System.Net.IPAddress upper = IPAddress.Parse(addr.Value);
                        // An address that does not parse throws here after the default was set to
                        // false, so the catch below leaves the result false.
                        System.Net.IPAddress address = IPAddress.Parse(sIPCheck);
                        IPAddressCheck range = new IPAddressCheck(lower, upper);
                        if (range.IsInRange(address))
                        {
                            bIsAllowed = true;
                            break;
                        }
                    }
                }

                if (!bIsAllowed)
                {
                    List<string> listExcludeIP = LoadExcludeIPAddress();
                    if (listExcludeIP!=null && listExcludeIP.Count>0)
                    {
                        foreach(string sVal in listExcludeIP)
                        {
                            // Entries must equal the address after trimming and lower-casing; no
                            // ranges or masks are read from this list.
                            if (sVal.ToLower().Trim() == sIPCheck.ToLower().Trim())
                            {
                                bIsAllowed = true;
                                break;
                            }                          
                        }
                    }
                }


            }
            catch (Exception e)
            {
                // Any failure is logged and the value reached so far is returned.
                TextLog.Exception("", "Exception", "Details(IPAddressCheck):" + e.Message);
            }
            return bIsAllowed;
        }

        /// <summary>
        /// Load IPAddress
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, string> LoadIPAddress()
        {
            Dictionary<string, string> dictIPRange = new Dictionary<string, string>();
            try
            {
                // Reloads when the application entry or the dependency is missing or the file
                // changed since the last load; the short-circuit keeps HasChanged from being read
                // on a null dependency.
                if (!(HttpContext.Current.Application["IPRANGE_CHECK_PATH"] != null &&
                    IncludeIPChache != null)
                    || IncludeIPChache.HasChanged)
                {
                    string sIPRangePath = Tools.GetConfig("IPRANGE_CHECK_PATH");
                    if (!string.IsNullOrEmpty(sIPRangePath) && System.IO.File.Exists(sIPRangePath))
                    {
                        IncludeIPChache = null;
                        IncludeIPChache = new CacheDependency(sIPRangePath, DateTime.Now);

                        StreamReader oStreamReader = new StreamReader(sIPRangePath);
                        string sLine = string.Empty;
                        while ((sLine = oStreamReader.ReadLine()) != null)
                        {
                            // Each line is "lower,upper"; a line without a comma is skipped,
                            // fields past the second are ignored, and a repeated lower bound keeps
                            // its first upper bound.
                            String[] sVal = sLine.Split(new char[] { ',' });
                            if (sVal.Length > 1)
                            {
                                if (!dictIPRange.ContainsKey(sVal[0])) dictIPRange.Add(sVal[0], sVal[1]);
                            }
                        }
                        oStreamReader.Close();
                        oStreamReader = null;
                    }
                    else
                    {
                        IncludeIPChache = null;
                        IncludeIPChache = new CacheDependency(sIPRangePath, DateTime.Now);
                    }

                    // The result is cached even when empty, so later calls reuse it instead of
                    // probing the file until the dependency reports a change.
                    HttpContext.Current.Application["IPRANGE_CHECK_PATH"] = dictIPRange;
                }
                else
                {
                    dictIPRange = (Dictionary<string, string>)HttpContext.Current.Application["IPRANGE_CHECK_PATH"];
                }
            }
            catch (Exception e)
            {
                TextLog.Exception("", "Exception", "LoadIPAddress:" + e.Message);
            }
            return dictIPRange;
        }


        /// <summary>
        /// LoadExcludeIPAddress
        /// </summary>
        /// <returns></returns>
        private static List<string> LoadExcludeIPAddress()
        {
            List<string> listNames = new List<string>();
            try
            {
                if (!(HttpContext.Current.Application["IPRANGE_EXCLUDE_PATH"] != null &&
                    ExcludeIPChache != null)
                    || ExcludeIPChache.HasChanged)
                {
                    string sExcludeIPPath = Tools.GetConfig("IPRANGE_EXCLUDE_PATH");
                    if (!string.IsNullOrEmpty(sExcludeIPPath) && System.IO.File.Exists(sExcludeIPPath))
                    {
                        ExcludeIPChache = null;
                        ExcludeIPChache = new CacheDependency(sExcludeIPPath, DateTime.Now);

                        StreamReader oStreamReader = new StreamReader(sExcludeIPPath);
                        string sLine = string.Empty;
                        while ((sLine = oStreamReader.ReadLine()) != null)
                        {
                            // Each whole line becomes an entry as read, untrimmed; duplicate lines
                            // are dropped.
                            if (!listNames.Contains(sLine)) listNames.Add(sLine);                           
                        }
                        oStreamReader.Close();
                        oStreamReader = null;
                    }
                    else
                    {
                        ExcludeIPChache = null;
                        ExcludeIPChache = new CacheDependency(sExcludeIPPath, DateTime.Now);
                    }

                    HttpContext.Current.Application["IPRANGE_EXCLUDE_PATH"] = listNames;
                }
                else
                {
                    listNames = (List<string>)HttpContext.Current.Application["IPRANGE_EXCLUDE_PATH"];
                }
            }
            catch (Exception e)
            {
                TextLog.Exception("", "Exception", "LoadExcludeIPAddress():" + e.Message);
            }
            return listNames;
        }
    }

    /// <summary>
    /// Holds one inclusive range as the raw bytes of its bounds; the address family of the lower
    /// bound decides which addresses can match at all.
    /// </summary>
    class IPAddressCheck
    {
        private readonly AddressFamily addressFamily;
        private readonly byte[] lowerBytes;
        private readonly byte[] upperBytes;

        public IPAddressCheck(IPAddress lower, IPAddress upper)
        {
            this.addressFamily = lower.AddressFamily;
            this.lowerBytes = lower.GetAddressBytes();
            this.upperBytes = upper.GetAddressBytes();
        }

        public bool IsInRange(IPAddress address)
        {
            // An IPv4 address never falls in an IPv6 range, nor the other way round.
            if (address.AddressFamily != addressFamily)
            {
                return false;
            }

            byte[] addressBytes = address.GetAddressBytes();

            // The bytes are compared in order: a byte decides only while the bytes before it are
            // equal to those of the bound.
            bool onLower = true, onUpper = true;
            for (int i = 0; i < lowerBytes.Length && (onLower || onUpper); i++)
            {
                if ((onLower && lowerBytes[i] > addressBytes[i]) || (onUpper && addressBytes[i] > upperBytes[i]))
                {
                    return false;
                }
                // Once a byte differs from a bound, that bound no longer limits later bytes; when
                // both flags are false the loop stops early.
                onLower &= lowerBytes[i] == addressBytes[i];
                onUpper &= addressBytes[i] == upperBytes[i];
            }

            return true;
        }
    }
}
