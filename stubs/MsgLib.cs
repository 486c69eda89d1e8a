// Stand-in for MsgLib, the product maker's WAP push encoder, which no registry serves.
// It builds a WAP Push Service Indication (WSP push header and WBXML SI) and splits it into
// SMS parts whose user data headers carry WAP port addressing and, for several parts, concatenation.
using System;
using System.Collections.Generic;
using System.Text;

namespace MsgLib
{
    public class CServInd
    {
        private const int SmsOctets = 140;
        private static int reference;

        private string url = string.Empty;
        private string description = string.Empty;
        private readonly List<string> udhParts = new List<string>();
        private readonly List<string> udParts = new List<string>();

        public void SetURL(string value)
        {
            url = value ?? string.Empty;
        }

        public void SetDescription(string value)
        {
            description = value ?? string.Empty;
        }

        /// <summary>Encodes the push and returns the number of SMS parts.</summary>
        public int GeneratePDU()
        {
            var pdu = new List<byte> { 0x01, 0x06, 0x01, 0xAE };   // TID, Push PDU, header length, application/vnd.wap.sic
            pdu.AddRange(new byte[] { 0x02, 0x05, 0x6A, 0x00, 0x45, 0xC6 });   // WBXML 1.2, SI 1.0, UTF-8, <si><indication
            string href = url;
            byte hrefToken = 0x0C;   // href="http://
            if (href.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { hrefToken = 0x0E; href = href.Substring(8); }
            else if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) href = href.Substring(7);
            if (href.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) { hrefToken++; href = href.Substring(4); }
            pdu.Add(hrefToken);
            AddInline(pdu, href);
            pdu.AddRange(new byte[] { 0x08, 0x01 });   // action="signal-high", end of attributes
            AddInline(pdu, description);
            pdu.AddRange(new byte[] { 0x01, 0x01 });   // </indication></si>

            udhParts.Clear();
            udParts.Clear();
            int size = SmsOctets - 7;
            int total = 1;
            if (pdu.Count > size)
            {
                size = SmsOctets - 12;
                total = (pdu.Count + size - 1) / size;
            }
            byte refNo = (byte)(++reference & 0xFF);
            for (int part = 0; part < total; part++)
            {
                string udh = total == 1 ? "060504" : "0B0504";
                udh += "0B8423F0";   // destination port 2948, source port 9200
                if (total > 1) udh += string.Format("0003{0:X2}{1:X2}{2:X2}", refNo, total, part + 1);
                udhParts.Add(udh);
                udParts.Add(Hex(pdu.GetRange(part * size, Math.Min(size, pdu.Count - part * size))));
            }
            return total;
        }

        public string GetUDH_at(int index)
        {
            return udhParts[index];
        }

        public string GetUD_at(int index)
        {
            return udParts[index];
        }

        private static void AddInline(List<byte> pdu, string text)
        {
            pdu.Add(0x03);
            pdu.AddRange(Encoding.UTF8.GetBytes(text));
            pdu.Add(0x00);
        }

        private static string Hex(List<byte> bytes)
        {
            var hex = new StringBuilder();
            foreach (byte b in bytes) hex.Append(b.ToString("X2"));
            return hex.ToString();
        }
    }
}
