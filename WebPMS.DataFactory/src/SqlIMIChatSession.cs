/*
 * Tracks the chat session of the currently logged-in user through stored procedures. Logout, Check
 * and Update each pass a request type to ManageSession, which takes the user from CacheInfo, picks
 * the procedure and data source by that type and returns the procedure's numeric result. Clear
 * instead ends a session named by its id, with a fixed automatic-logout reason, and needs no
 * logged user. Each database call reports success or failure as SNMP traps, and failures are also
 * written to the database error log.
 */
using System;
using IMI.SqlWrapper;
using WebPMS.Config;
using WebPMS.Classes;
using System.Web;

namespace WebPMS.DataFactory
{
    public static class SqlIMIChatSession
    {
        public static void Logout(string reason, string remarks)
        {
            ManageSession("WebPMS.DataFactory.SqlIMIChatSession.Logout()", "LOGOUT", reason, remarks, string.Empty, string.Empty);           
        }

        public static bool Check()
        {
            int success = ManageSession("WebPMS.DataFactory.SqlIMIChatSession.Check()", "CHECK", string.Empty, string.Empty, string.Empty, string.Empty);
            // Only a result of 1 counts as a valid session. The values 2 (no logged user, or an
            // exception), -1 (a non-numeric result) and any other value all give false.
            return (success == 1) ? true : false;            
        }

        public static void Update()
        {
            ManageSession("WebPMS.DataFactory.SqlIMIChatSession.Update()", "UPDATE", string.Empty, string.Empty, string.Empty, string.Empty);
        }

        private static int ManageSession(string senderName, string type, string logoutReason, string remarks, string fromApp, string ip)
        {
            // The value also stays 2 when an exception is thrown before the result is read, so
            // callers cannot tell that case apart from a missing user.
            int success = 2;   // Indication of lost session logout

            LoggedUser loggedUser = CacheInfo.GetLoggedUser();

            if (loggedUser == null)
                return success;

            // These defaults fit the CHECK type and are replaced below for every other type.
            string procChk_Upt = "SPCHAT_MANAGE_SESSION_CHK_V2", dsnChk_Upt = "DSN_OBDEREL";                    

            try
            {
                // CHECK runs the check procedure against DSN_OBDEREL; every other type, such as LOGOUT
                // or UPDATE, runs the manage procedure against DSN_CHAT_TRANS.
                if (!type.ToUpper().Equals("CHECK"))
                {
                    procChk_Upt = "SPCHAT_MANAGE_SESSION_V2";
                    dsnChk_Upt = "DSN_CHAT_TRANS";
                }

                using (DBFactory db = new DBFactory(dsnChk_Upt))
                {
                    db.AddInParam("reqtype", SqlType.NVARCHAR, type);
                    db.AddInParam("sessionid", SqlType.NVARCHAR, loggedUser.SessionId);
                    db.AddInParam("loginid", SqlType.NVARCHAR, loggedUser.LoginId);
                    db.AddInParam("usergroupid", SqlType.NUMERIC, DictionaryHelper.GetValue(loggedUser.CustomData, "usergroupid"));
                    db.AddInParam("teamid", SqlType.NUMERIC, DictionaryHelper.GetValue(loggedUser.CustomData, "teamid"));
                    db.AddInParam("reqtime", SqlType.DATETIME, CustomTime.Set());
                    db.AddInParam("logout_reason", SqlType.VARCHAR, logoutReason);
                    db.AddInParam("remarks", SqlType.VARCHAR, remarks);
                    // All three public callers pass empty strings for source and ip.
                    db.AddInParam("source", SqlType.NVARCHAR, fromApp);
                    db.AddInParam("ip", SqlType.NVARCHAR, ip);
                    db.AddOutParam("retval", SqlType.NUMERIC, 10);
                    db.RunProc(procChk_Upt);
                    // The output value is parsed only if it is numeric. For example, "1" gives 1,
                    // so Check returns true, while a non-numeric value gives -1.
                    success = (((db.GetOutValue("retval").ToString()).IsNumeric())) ? Convert.ToInt32(db.GetOutValue("retval").ToString()) : -1;
                }

                // Code 500002 marks connectivity and 500046 marks the procedure call. The catch
                // reuses both codes at Critical level for the matching kind of failure.
                SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Info, 500002, "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Info, 500046, TrapList.GetMessageDB(senderName, procChk_Upt, "SUCCESS"));
            }
            catch (Exception exp)
            {
                // Connectivity failures are recognised only by the message text. The report names
                // the data source chosen above, so it shows which of the two sources was used.
                if (exp.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1) 
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Critical, 500002, "Failed to Connect Database " + dsnChk_Upt);                    
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Critical, 500046, TrapList.GetMessageDB(senderName, procChk_Upt, "Exception::" + exp.Message));
                }

                TextLog.DBError("", "Database", senderName + "|" + procChk_Upt + "|Exception>>" + exp.ToString());
            }
            return success;
        }

        /// <summary>
        /// Always runs against DSN_CHAT_TRANS, with AUTO_LOGOUT as the reason and Force Logout as
        /// the remarks. Returns false if the call throws; otherwise returns the output value read
        /// as a boolean.
        /// </summary>
        public static bool Clear(string sessionId)
        {
            bool status = false;
            string senderName = "WebPMS.DataFactory.SqlIMIChatSession.Clear()";
            string procChk_Upt = "SPCHAT_SESSION_CLEAR_V1";
            try
            {                
                using (DBFactory db = new DBFactory("DSN_CHAT_TRANS"))
                {
                    db.AddInParam("sessionid", SqlType.NVARCHAR, sessionId);                    
                    db.AddInParam("reqtime", SqlType.DATETIME, CustomTime.Set());
                    db.AddInParam("logout_reason", SqlType.VARCHAR, "AUTO_LOGOUT");
                    db.AddInParam("remarks", SqlType.VARCHAR, "Force Logout");
                    db.AddOutParam("retval", SqlType.NUMERIC, 10);
                    db.RunProc(procChk_Upt);
                    status = (((db.GetOutValue("retval").ToString()).GetBoolean())) ? true : false;
                }

                SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Info, 500002, "SUCCESS");
                // Clear reports its procedure result under its own code 5000126, which pairs with
                // the failure trap below.
                SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Info, 5000126, TrapList.GetMessageDB(senderName, procChk_Upt, "SUCCESS"));
            }
            catch (Exception exp)
            {
                if (exp.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Critical, 500002, "Failed to Connect Database " + "DSN_CHAT_TRANS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Critical, 5000126, TrapList.GetMessageDB(senderName, procChk_Upt, "Exception::" + exp.Message));
                }

                TextLog.DBError("", "Database", senderName + "|" + procChk_Upt + "|Exception>>" + exp.ToString());
            }
            return status;
        }

    }
}
