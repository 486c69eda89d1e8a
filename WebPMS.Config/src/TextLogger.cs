/*
 * Builds audit log records for the current web request and hands them to DataLogger for queuing;
 * it also offers an XML serialization helper. Every StoreAudit* method ends in one of two
 * StoreAuditLogs bodies. Each body looks up a template, a queue and a label under DEBUGLOG/<log
 * type> in CacheInfo configuration, and returns quietly if any of them is empty. It then fills a
 * new DBLogger from the logged-in user or from request and session data, together with workspace,
 * page, language and content details, and passes it to DataLogger.SendQuery. Exceptions in those
 * bodies are written to TextLog instead of being thrown.
 */
namespace WebPMS.Config
{
    using System;
    using System.IO;
    using System.Text;
    using System.Web;
    using WebPMS.Classes;
    using System.Xml.Serialization;

    public class TextLogger
    {
        /// <summary>
        /// Serializes objName with an XmlSerializer built for its runtime type into an in-memory
        /// stream, reads the stream's bytes back and decodes them as UTF-8. A null argument or any
        /// serialization error yields an empty string, because GetType on null throws inside the
        /// try.
        /// </summary>
        public static string Serialize(object objName)
        {
            string strRet = string.Empty;
            MemoryStream myMemoryStream = null;
            TextWriter myStreamWriter = null;

            try
            {
                myMemoryStream = new MemoryStream();
                myStreamWriter = new StreamWriter(myMemoryStream);
                XmlSerializer mySerializer = new XmlSerializer(objName.GetType());
                mySerializer.Serialize(myStreamWriter, objName);


                // The buffer is sized from the stream length, and the stream is rewound first
                // because writing left the position at the end.
                int len = (int)myMemoryStream.Length;
                byte[] byts = new byte[len];
                myMemoryStream.Seek(0, SeekOrigin.Begin);
                myMemoryStream.Read(byts, 0, len);

                strRet = Encoding.UTF8.GetString(byts);
                // Two fixed default-namespace attributes are removed from the XML text, so the
                // output carries no xmlns for those two namespaces.
                strRet = strRet.Replace(" xmlns=\"http://schemas.datacontract.org/2004/07/IVCVODChargingAPI\"", "").Replace(" xmlns=\"http://schemas.datacontract.org/2004/07/VODAPI\"", "");


                return strRet;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (myMemoryStream != null)
                    myMemoryStream.Close();
                if (myStreamWriter != null)
                    myStreamWriter.Close();
            }
        }

        public static void StoreAccountAlerts(string Message)
        {
        }

        /// <summary>
        /// Both arguments are required. dbname travels in the MethodName slot and Audittype in the
        /// Message slot, which FillValues also reads as the TYPE|RESPONSETIME pair. The workspace
        /// comes from ObderelContext.Instance.Workspace.
        /// </summary>
        public static void StoreAuditTrail(string Audittype, string dbname)
        {
            if (string.IsNullOrEmpty(Audittype)) return;
            if (string.IsNullOrEmpty(dbname)) return;
            StoreAuditLogs("", ObderelContext.Instance.Workspace, DBLogger.eLogType.audittrail, dbname, "", Audittype, "", "", "");
        }

        public static void StoreAuditAlerts(string Message)
        {
            if (string.IsNullOrEmpty(Message)) return;
            // Alerts use the current context workspace, and the message text ends up in both the
            // message and the audit-type fields.
            StoreAuditLogs("", ObderelContext.Instance.Workspace, DBLogger.eLogType.auditalerts, "", "", Message, "", "", "");
        }

        /// <summary>
        /// The shorter overloads pass empty strings for the mobile number, promo id, transaction id
        /// and search text that they lack.
        /// </summary>
        public static void StoreAuditLogs(string workspaceId, DBLogger.eLogType LogType, string MethodName, string Action, string Message)
        {
            StoreAuditLogs("", workspaceId, LogType, MethodName, Action, Message, "", "", "");
        }

        public static void StoreAuditLogs(string workspaceId, DBLogger.eLogType LogType, string MethodName, string Action, string Message, string searchText)
        {
            StoreAuditLogs("", workspaceId, LogType, MethodName, Action, Message, "", "", searchText);
        }

        public static void StoreAuditLogs(string workspaceId, DBLogger.eLogType LogType, string MethodName, string Action, string Message, string promoId, string transId, string searchText)
        {
            StoreAuditLogs("", workspaceId, LogType, MethodName, Action, Message, promoId, transId, searchText);
        }

        /// <summary>
        /// The upper-cased log type name selects the configuration node; for example, audittrail
        /// reads DEBUGLOG/AUDITTRAIL for the template text and its QUEUE and LABEL attributes. The
        /// session, request parameters and URL are read directly from HttpContext.Current. Outside
        /// a request with session state, the resulting exception is logged and nothing is queued.
        /// </summary>
        public static void StoreAuditLogs(string MobileNo, string workspaceId, DBLogger.eLogType LogType, string MethodName, string Action, string Message, string promoId, string transId, string searchText)
        {
            try
            {

                string strQuery = CacheInfo.GetConfigNodeValue("DEBUGLOG/" + LogType.ToString().ToUpper());
                if (strQuery == string.Empty) return;// no configuration for push

                string strQueue = CacheInfo.GetConfigAttrValue("DEBUGLOG/" + LogType.ToString().ToUpper(), "QUEUE");
                if (strQueue == string.Empty) return;// no configuration for push

                string strLabel = CacheInfo.GetConfigAttrValue("DEBUGLOG/" + LogType.ToString().ToUpper(), "LABEL");
                if (strLabel == string.Empty) return;// no configuration for push

                DBLogger dbLogger = new DBLogger();

                // A logged-in user supplies the IP, mobile number, user, login and session ids.
                // Otherwise the context IP is used, the user id is UNKNOWN, and the MobileNo
                // argument is taken.
                LoggedUser objUser = CacheInfo.GetLoggedUser();
                if (objUser != null)
                {
                    dbLogger.ClientIP = objUser.SystemIP;
                    dbLogger.MobileNo = objUser.MobileNo;
                    dbLogger.UserId = objUser.UserId;
                    dbLogger.LoginId = objUser.LoginId;
                    dbLogger.SessionId = objUser.SessionId;
                }
                else
                {
                    dbLogger.ClientIP = ObderelContext.Instance.IP;
                    dbLogger.UserId = "UNKNOWN";
                    dbLogger.MobileNo = MobileNo;
                }

                // An empty session id falls back to this request's ASP.NET session ID.
                if (string.IsNullOrEmpty(dbLogger.SessionId))
                    dbLogger.SessionId = HttpContext.Current.Session.SessionID;

                // The mobile number falls back in order to the mobileno, msisdn and login_mobileno
                // request values, and finally to UNKNOWN.
                if (string.IsNullOrEmpty(dbLogger.MobileNo))
                {
                    if (HttpContext.Current.Request["mobileno"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request["mobileno"].ToString()))
                        dbLogger.MobileNo = HttpContext.Current.Request["mobileno"].ToString();
                    else if (HttpContext.Current.Request["msisdn"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request["msisdn"].ToString()))
                        dbLogger.MobileNo = HttpContext.Current.Request["msisdn"].ToString();
                    else if (HttpContext.Current.Request["login_mobileno"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request["login_mobileno"].ToString()))
                        dbLogger.MobileNo = HttpContext.Current.Request["login_mobileno"].ToString();
                    else
                        dbLogger.MobileNo = "UNKNOWN";
                }

                dbLogger.Workspace = workspaceId;
                dbLogger.PublicIP = ObderelContext.Instance.IP;
                dbLogger.Logtime = CustomTime.Get().ToString("yyyy-MM-dd HH:mm:ss.fff"); 
                if (HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT"] != null && HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT"].ToString() != "")
                    dbLogger.PageName = HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT"].ToString();
                else
                    dbLogger.PageName = Path.GetFileName(HttpContext.Current.Request.Url.ToString());

                if (HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT_GROUP"] != null && HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT_GROUP"].ToString() != "")
                    dbLogger.PageGroup = HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT_GROUP"].ToString();
                else
                    dbLogger.PageGroup = ReqUrl.QueryString("pggrp");
                

                dbLogger.LangId = CacheInfo.GetLanguageSession(workspaceId);

                dbLogger.MethodName = MethodName;
                dbLogger.Action = Action;
                dbLogger.Message = Message;
                // The message is stored twice: once as the logged message and once as the audit
                // type that FillValues splits on |.
                dbLogger.AuditType = Message;
                dbLogger.PromoId = promoId;
                dbLogger.TransId = transId;
                dbLogger.AppId = ShopConfig.AppID;
                dbLogger.SearchText = searchText;

                // Category type and content type both derive from the ct or ctype request value.
                dbLogger.Cattype = GetCatType();
                dbLogger.ContentType = GetContentTypeName(workspaceId);

                // A non-blank cid request value is reduced to a number by Tools.GetNumeric and
                // stored as text. Without cid, the content id is not set.
                if (HttpContext.Current.Request["cid"] != null && HttpContext.Current.Request["cid"].ToString().Trim() != "")
                {
                    string cidVal = HttpContext.Current.Request["cid"].ToString();
                    long cid = Tools.GetNumeric(cidVal);
                    dbLogger.ContentId = cid + "";
                }

                // During substitution, DataLogger writes UNKNOWN defaults into this DBLogger.
                DataLogger datLog = new DataLogger(dbLogger);
                datLog.SendQuery(LogType, strQuery, strLabel, strQueue);
                datLog = null;
            }
            catch (Exception ex)
            {
                // Errors are logged with the workspace and the call's method, action, message and
                // ids, and are not rethrown.
                TextLog.Exception(workspaceId, "Logger", "MethodName: " + MethodName + ", Action :" + Action + ", Message:" + Message + ", promoid: " + promoId + " , transid:" + transId + "\r\nexc:" + ex.ToString());
            }
        }

        /// <summary>
        /// A non-empty LoginId skips the logged-in-user lookup; the passed login and mobile number
        /// are used with the context IP, and the user id is not set here. Promo id and search text
        /// are always empty. Group, team and agent ids are carried through to the !GROUPID!,
        /// !TEAMID! and !AGENTID! placeholders.
        /// </summary>
        public static void StoreAuditLogs(string workspaceId,DBLogger.eLogType LogType,string MethodName,string Action,string Message,string TransId,string LoginId,string MobileNo,string AgentId,string GroupId,string TeamId)
        {
            try
            {

                string strQuery = CacheInfo.GetConfigNodeValue("DEBUGLOG/" + LogType.ToString().ToUpper());
                if (strQuery == string.Empty) return;// no configuration for push

                string strQueue = CacheInfo.GetConfigAttrValue("DEBUGLOG/" + LogType.ToString().ToUpper(), "QUEUE");
                if (strQueue == string.Empty) return;// no configuration for push

                string strLabel = CacheInfo.GetConfigAttrValue("DEBUGLOG/" + LogType.ToString().ToUpper(), "LABEL");
                if (strLabel == string.Empty) return;// no configuration for push

                DBLogger dbLogger = new DBLogger();
                if (string.IsNullOrEmpty(LoginId))
                {
                    LoggedUser objUser = CacheInfo.GetLoggedUser();
                    if (objUser != null)
                    {
                        dbLogger.ClientIP = objUser.SystemIP;
                        dbLogger.MobileNo = objUser.MobileNo;
                        dbLogger.UserId = objUser.UserId;
                        dbLogger.LoginId = objUser.LoginId;
                        dbLogger.SessionId = objUser.SessionId;
                    }
                    else
                    {
                        // With no login id and no logged-in user, the login becomes UNKNOWN and
                        // the session id is cleared, so the next step fills it from the request
                        // session.
                        dbLogger.ClientIP = ObderelContext.Instance.IP;
                        dbLogger.UserId = "UNKNOWN";
                        dbLogger.LoginId = "UNKNOWN";
                        dbLogger.MobileNo = MobileNo;
                        dbLogger.SessionId = "";
                    }
                }
                else
                {
                    dbLogger.ClientIP = ObderelContext.Instance.IP;
                    dbLogger.MobileNo = MobileNo;
                    dbLogger.LoginId = LoginId;
                    dbLogger.SessionId = "";
                }

                // Every branch above can leave the session id empty; it is then taken from this
                // request's ASP.NET session.
                if (string.IsNullOrEmpty(dbLogger.SessionId))
                    dbLogger.SessionId = HttpContext.Current.Session.SessionID;

                if (string.IsNullOrEmpty(dbLogger.MobileNo))
                {
                    if (HttpContext.Current.Request["mobileno"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request["mobileno"].ToString()))
                        dbLogger.MobileNo = HttpContext.Current.Request["mobileno"].ToString();
                    else if (HttpContext.Current.Request["msisdn"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request["msisdn"].ToString()))
                        dbLogger.MobileNo = HttpContext.Current.Request["msisdn"].ToString();
                    else if (HttpContext.Current.Request["login_mobileno"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request["login_mobileno"].ToString()))
                        dbLogger.MobileNo = HttpContext.Current.Request["login_mobileno"].ToString();
                    else
                        dbLogger.MobileNo = "UNKNOWN";
                }
                
                dbLogger.Workspace = workspaceId;
                dbLogger.PublicIP = ObderelContext.Instance.IP;
                dbLogger.Logtime = CustomTime.Get().ToString("yyyy-MM-dd HH:mm:ss.fff"); 
                if (HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT"] != null && HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT"].ToString() != "")
                    dbLogger.PageName = HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT"].ToString();
                else
                    dbLogger.PageName = Path.GetFileName(HttpContext.Current.Request.Url.ToString());

                if (HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT_GROUP"] != null && HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT_GROUP"].ToString() != "")
                    dbLogger.PageGroup = HttpContext.Current.Session[workspaceId + "_PAGE_CURRENT_GROUP"].ToString();
                else
                    dbLogger.PageGroup = ReqUrl.QueryString("pggrp");
                
                dbLogger.LangId = CacheInfo.GetLanguageSession(workspaceId);
                dbLogger.MethodName = MethodName;
                dbLogger.Action = Action;
                dbLogger.Message = Message;
                dbLogger.AuditType = Message;
                dbLogger.PromoId = "";
                dbLogger.TransId = TransId;
                dbLogger.GroupId = GroupId;
                dbLogger.TeamId = TeamId;
                dbLogger.AgentId = AgentId;

                dbLogger.AppId = WebPMS.Classes.ShopConfig.AppID;
                dbLogger.SearchText = "";
                dbLogger.Cattype = GetCatType();
                dbLogger.ContentType = GetContentTypeName(workspaceId);

                if (HttpContext.Current.Request["cid"] != null && HttpContext.Current.Request["cid"].ToString().Trim() != "")
                {
                    string cidVal = HttpContext.Current.Request["cid"].ToString();
                    long cid = Tools.GetNumeric(cidVal);
                    dbLogger.ContentId = cid + "";
                }

                DataLogger datLog = new DataLogger(dbLogger);
                datLog.SendQuery(LogType, strQuery, strLabel, strQueue);
                datLog = null;
            }
            catch (Exception ex)
            {
                TextLog.Exception(workspaceId, "Logger", "MethodName: " + MethodName + ", Action :" + Action + ", Message:" + Message + ", transid:" + TransId + "\r\nexc:" + ex.ToString());
            }
        }

        /// <summary>
        /// Maps the ct request value, or ctype when ct is absent or empty, to text in the workspace
        /// configuration under CATTYPES/CTYPE_&lt;code&gt;; for example, ct=" mv " looks up
        /// CATTYPES/CTYPE_MV. When neither is present, or on any exception, the result is an empty
        /// string.
        /// </summary>
        private static string GetContentTypeName(string workspaceId)
        {
            try
            {
                if (HttpContext.Current.Request["ct"] != null && HttpContext.Current.Request["ct"].ToString() != "")
                    return CacheInfo.GetConfigInnerText(workspaceId, "CATTYPES/CTYPE_" + HttpContext.Current.Request["ct"].ToString().Trim().ToUpper());
                else if (HttpContext.Current.Request["ctype"] != null && HttpContext.Current.Request["ctype"].ToString() != "")
                    return CacheInfo.GetConfigInnerText(workspaceId, "CATTYPES/CTYPE_" + HttpContext.Current.Request["ctype"].ToString().Trim().ToUpper());
                else
                    return "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the same ct or ctype code, trimmed and upper-cased, that GetContentTypeName
        /// looks up; FillValues keeps at most its first three characters. With neither value
        /// present, or on an exception, it returns an empty string.
        /// </summary>
        private static string GetCatType()
        {
            try
            {
                if (HttpContext.Current.Request["ct"] != null && HttpContext.Current.Request["ct"].ToString() != "")
                    return HttpContext.Current.Request["ct"].ToString().Trim().ToUpper();
                else if (HttpContext.Current.Request["ctype"] != null && HttpContext.Current.Request["ctype"].ToString() != "")
                    return HttpContext.Current.Request["ctype"].ToString().Trim().ToUpper();
            }
            catch { }

            return "";
        }

  
    }
}
