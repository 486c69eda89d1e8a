/*
 * Sends SNMP traps through SNMPModule, choosing the module and event category from the SNMPCodes
 * value. Send reads the target IP, log path and module id from configuration on every call. It
 * builds a numeric trap id and a "Trap-<id>::<description>" message and hands both to
 * SNMPModule.clsMain. Critical traps, and any exception raised while sending, are also written to
 * the CriticalSNMPAlerts text log, so Send does not throw.
 */
using System;
using System.Messaging;
using WebPMS.Classes;

namespace WebPMS.Config
{
    public class SNMPMonitor
    {
        /// <summary>
        /// These properties are expression-bodied, so each read goes back to Tools.GetConfig, and
        /// configuration changes take effect on the next trap.
        /// </summary>
        private static string IP => Tools.GetConfig("SNMP_IP").Trim();
        private static string LogPath => Tools.GetConfig("SNMP_LOG").Trim();
        private static string ModuleId => Tools.GetConfig("SNMP_MODULE").Trim();
        private static string OPSPID => Tools.GetConfig("OPSPID").Trim();

        public static void Send(SNMPCodes eCode, eTrapLevel eLevel, int TrapId, string sDescription)
        {
            try
            {
                // With no SNMP_IP or SNMP_MODULE configured, nothing is sent or logged.
                if (String.IsNullOrEmpty(IP) || String.IsNullOrEmpty(ModuleId)) return;

                //WebPMS generic trap wiht Module level
                eTrapEvent eEvent = eTrapEvent.WebPMSErrors;

                // Status is true only for the SUCCESS level.
                SNMPModule.clsSNMPParams SNMPparams = new SNMPModule.clsSNMPParams { Status = eLevel == eTrapLevel.SUCCESS, OPManagerIP = IP, LogsPath = LogPath };
                // Codes not listed here fall to the default case and are reported as generic
                // WebPMS errors.
                switch (eCode)
                {
                    case SNMPCodes.DB_USERINFO_ERROR:
                        // GetHashCode is used here to turn the enum member into its numeric value.
                        SNMPparams.ModuleID = SNMPModule.clsSNMPParams.SNMPModuleIds.WebUserModul.GetHashCode();
                        eEvent = eTrapEvent.UserManagement;
                        break;
                    case SNMPCodes.DB_MVIEW_ERROR:
                    case SNMPCodes.DB_VIEW_ERROR:
                    case SNMPCodes.DB_TYPE_ERROR:
                    case SNMPCodes.DB_SEQ_ERROR:
                    case SNMPCodes.DB_TBL_ERROR:
                        SNMPparams.ModuleID = SNMPModule.clsSNMPParams.SNMPModuleIds.WebDBModul.GetHashCode();
                        eEvent = eTrapEvent.DBQueryErrors;
                        break;
                    case SNMPCodes.OTP_SVC_ERROR:
                        SNMPparams.ModuleID = SNMPModule.clsSNMPParams.SNMPModuleIds.OTPService.GetHashCode();
                        eEvent = eTrapEvent.OTPService;
                        break;
                    default:
                        SNMPparams.ModuleID = SNMPModule.clsSNMPParams.SNMPModuleIds.WebPMSErrors.GetHashCode();
                        eEvent = eTrapEvent.WebPMSErrors;
                        break;
                }
                SNMPModule.clsAlarm Alarm = new SNMPModule.clsAlarm();
                Alarm.ID = GetTrapId(eEvent, TrapId);
                Alarm.Message = string.Format("Trap-{0}::{1}", Alarm.ID, sDescription);
                SNMPparams.Description = Alarm.Message;
                Alarm.Status = eLevel.GetHashCode();
                Alarm.Time = CustomTime.Get().ToString();

                SNMPModule.clsMain objSNMP = new SNMPModule.clsMain();
                objSNMP.SendSNMPTrap(SNMPparams, Alarm);
                // The critical log line adds objSNMP.ErrorDesc to the inputs.
                if (eLevel == eTrapLevel.CRITICAL)
                    TextLog.Exception("", "CriticalSNMPAlerts", string.Format("{0}|{1}|{2}|{3}|{4}", eCode, eLevel, TrapId, sDescription, objSNMP.ErrorDesc));
                objSNMP = null;
            }
            catch (Exception ex)
            {
                TextLog.Exception("", "CriticalSNMPAlerts", string.Format("{0}|{1}|{2}|{3}|{4}", eCode, eLevel, TrapId, sDescription, ex.Message));
            }
        }

        private static string GetTrapId(eTrapEvent eEvent, int TrapId)
        {
            // Uses two digits for the event, two for the module and six for the trap, all
            // zero-padded: event 3, module 7 and trap 42 give "0307000042". Wider numbers are not
            // cut, so trap 1234567 adds a digit.
            return string.Format("{0:00}{1:00}{2:000000}", eEvent.GetHashCode(), ModuleId.GetInt(), TrapId);
        }
    }
}
