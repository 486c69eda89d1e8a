// Stand-in for GetGeoIPDetails, a lookup in a commercial IP-to-country database that cannot be had.
// It reads the plain text file named by the GEOIP_DAT_PATH setting: one "first,last,CC" IPv4 range a line.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web.Hosting;

namespace GetGeoIPDetails
{
    public class GetGeoIPInfo
    {
        public string GetCountryCode(string ip)
        {
            string path = ConfigurationManager.AppSettings["GEOIP_DAT_PATH"] ?? string.Empty;
            if (path != string.Empty && !Path.IsPathRooted(path))
                path = Path.Combine(HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : AppDomain.CurrentDomain.BaseDirectory, path);
            IPAddress address;
            if (!File.Exists(path) || !IPAddress.TryParse(ip, out address))
                return string.Empty;
            uint value = ToNumber(address);
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split(',');
                IPAddress first, last;
                if (fields.Length < 3 || !IPAddress.TryParse(fields[0].Trim(), out first) || !IPAddress.TryParse(fields[1].Trim(), out last))
                    continue;
                if (ToNumber(first) <= value && value <= ToNumber(last))
                    return fields[2].Trim();
            }
            return string.Empty;
        }

        private static uint ToNumber(IPAddress address)
        {
            byte[] bytes = address.MapToIPv4().GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }
}
