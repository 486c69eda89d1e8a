// Stand-in for SNMPModule, the product maker's SNMP trap sender, which no registry serves.
// It sends the alarm as a BER-encoded SNMPv2c trap (community "public") over UDP to port 162.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SNMPModule
{
    public class clsSNMPParams
    {
        public enum SNMPModuleIds { WebUserModul = 1, WebDBModul, OTPService, WebPMSErrors }

        public bool Status { get; set; }
        public string OPManagerIP { get; set; }
        public string LogsPath { get; set; }
        public int ModuleID { get; set; }
        public string Description { get; set; }
    }

    public class clsAlarm
    {
        public string ID { get; set; }
        public string Message { get; set; }
        public int Status { get; set; }
        public string Time { get; set; }
    }

    public class clsMain
    {
        // The stand-in's own enterprise branch for the alarm's fields.
        private const string AlarmOid = "1.3.6.1.4.1.99999.1.";

        public string ErrorDesc { get; private set; } = string.Empty;

        public bool SendSNMPTrap(clsSNMPParams snmpParams, clsAlarm alarm)
        {
            bool sent = false;
            try
            {
                var bindings = new List<byte[]>
                {
                    Bind("1.3.6.1.2.1.1.3.0", Tlv(0x43, Number((uint)(Environment.TickCount & int.MaxValue) / 10))),
                    Bind("1.3.6.1.6.3.1.1.4.1.0", Tlv(0x06, Oid(AlarmOid + "0." + snmpParams.ModuleID))),
                    Bind(AlarmOid + "1", Text(alarm.ID)),
                    Bind(AlarmOid + "2", Text(alarm.Message)),
                    Bind(AlarmOid + "3", Tlv(0x02, Number(alarm.Status))),
                    Bind(AlarmOid + "4", Text(alarm.Time)),
                    Bind(AlarmOid + "5", Text(snmpParams.Description)),
                    Bind(AlarmOid + "6", Tlv(0x02, Number(snmpParams.Status ? 1 : 0)))
                };
                byte[] pdu = Tlv(0xA7, Join(Tlv(0x02, Number(Environment.TickCount & int.MaxValue)), Tlv(0x02, Number(0)), Tlv(0x02, Number(0)), Tlv(0x30, Join(bindings.ToArray()))));
                byte[] message = Tlv(0x30, Join(Tlv(0x02, Number(1)), Text("public"), pdu));
                using (UdpClient udp = new UdpClient())
                    udp.Send(message, message.Length, snmpParams.OPManagerIP, 162);
                sent = true;
            }
            catch (Exception ex)
            {
                ErrorDesc = ex.Message;
            }
            try
            {
                if (!string.IsNullOrEmpty(snmpParams.LogsPath))
                    File.AppendAllText(Path.Combine(snmpParams.LogsPath, "SNMP_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        string.Format("{0:HH:mm:ss.fff}|{1}|{2}|{3}|{4}{5}", DateTime.Now, snmpParams.OPManagerIP, alarm.ID, alarm.Message, sent ? "SENT" : ErrorDesc, Environment.NewLine));
            }
            catch { }
            return sent;
        }

        private static byte[] Bind(string oid, byte[] value)
        {
            return Tlv(0x30, Join(Tlv(0x06, Oid(oid)), value));
        }

        private static byte[] Text(string value)
        {
            return Tlv(0x04, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static byte[] Number(long value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)(value & 0xFF)); value >>= 8; } while (value != 0 && value != -1);
            if (value == 0 && (bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            if (value == -1 && (bytes[0] & 0x80) == 0) bytes.Insert(0, 0xFF);
            return bytes.ToArray();
        }

        private static byte[] Oid(string oid)
        {
            string[] parts = oid.Split('.');
            var bytes = new List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
            for (int i = 2; i < parts.Length; i++)
            {
                uint sub = uint.Parse(parts[i]);
                var chunk = new List<byte> { (byte)(sub & 0x7F) };
                for (sub >>= 7; sub > 0; sub >>= 7) chunk.Insert(0, (byte)(0x80 | (sub & 0x7F)));
                bytes.AddRange(chunk);
            }
            return bytes.ToArray();
        }

        private static byte[] Tlv(byte tag, byte[] content)
        {
            var bytes = new List<byte> { tag };
            if (content.Length < 0x80) bytes.Add((byte)content.Length);
            else
            {
                var length = new List<byte>();
                for (int n = content.Length; n > 0; n >>= 8) length.Insert(0, (byte)(n & 0xFF));
                bytes.Add((byte)(0x80 | length.Count));
                bytes.AddRange(length);
            }
            bytes.AddRange(content);
            return bytes.ToArray();
        }

        private static byte[] Join(params byte[][] parts)
        {
            var bytes = new List<byte>();
            foreach (byte[] part in parts) bytes.AddRange(part);
            return bytes.ToArray();
        }
    }
}
