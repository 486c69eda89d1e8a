/*
 * Tracks one-time-password sign-in attempts in the OBDEREL database for one mobile number,
 * application and client IP, using stored procedures. The constructor fixes the number, reads the
 * attempt limit and block window from workspace config, and takes the IP from the request context.
 * Every method then sends MOBILENO, APPID and IP as the key. HasAttempts decides whether another
 * OTP may be issued and resets the count once a block has expired. SetOTPAttempt records a new
 * OTP, ValidateOTP checks one, and DecrementAttempt and ResetAttempts adjust the stored count.
 * Database exceptions are trapped and logged rather than rethrown, so methods with a result return
 * false.
 */
using IMI.SqlWrapper;
using System;
using System.Data;
using WebPMS.Classes;
using WebPMS.Config;

namespace WebPMS.DataFactory
{
    public class SqlOTPSignIn
    {
        /// <summary>
        /// Holds 3 only until the constructor runs, which replaces it with the configured value or
        /// falls back to 3 again.
        /// </summary>
        private int iAttemptsLimit = 3;
        private int iHoursLimit = 3;
        private string workspace = string.Empty;
        /// <summary>
        /// The number every procedure is keyed on; only the constructor assigns it.
        /// </summary>
        private string mobileNo = string.Empty;        
        private string sIP = string.Empty;

        /// <summary>
        /// Write-only. Assigning it after construction replaces the IP the constructor read from
        /// ObderelContext, and every later call sends the new value.
        /// </summary>
        public string IP
        {
            set { sIP = value; }
        }

        /// <summary>
        /// HasAttempts and SetOTPAttempt read this at call time, so a value set here after
        /// construction overrides the config.
        /// </summary>
        public int AttemptsLimit
        {
            get { return iAttemptsLimit; }
            set { iAttemptsLimit = value; }
        }

        /// <summary>
        /// Only HasAttempts uses this, as the number of hours a reached limit stays in force.
        /// </summary>
        public int HoursLimit
        {
            get { return iHoursLimit; }
            set { iHoursLimit = value; }
        }

        public SqlOTPSignIn(string ws, string msisdn)
        {
            workspace = ws;
            mobileNo = msisdn;
            // A configured value of zero or less is replaced by 3 in the next two lines, so both
            // limits are positive right after construction.
            this.iAttemptsLimit = CacheInfo.GetConfigInnerText(this.workspace, "OTP_SETTINGS/SIGNIN_ATTEMPTS").GetInt();
            this.iHoursLimit = CacheInfo.GetConfigInnerText(this.workspace, "OTP_SETTINGS/SIGNIN_BLOCK_HOURS").GetInt();
            if (!(iAttemptsLimit > 0)) this.iAttemptsLimit = 3;
            if (!(iHoursLimit > 0)) this.iHoursLimit = 3;
            // Starts as the construction time and is replaced only when HasAttempts finds the
            // limit reached. DecrementAttempt sends whatever it holds, so calling HasAttempts
            // first can change what that procedure receives.
            this.LastReqTime = DateTime.Now;
            sIP = ObderelContext.Instance.IP;
        }

        private DateTime LastReqTime
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true when the number may request another OTP: there is no stored row, the count
        /// is below AttemptsLimit, or the block has expired. Returns false while blocked or when
        /// the query throws, so a database failure denies the request.
        /// </summary>
        public bool HasAttempts()
        {
            bool isOK = false;
            try
            {
                DataTable dt = new DataTable();
                using (DBFactory data = new DBFactory("DSN_OBDEREL"))
                {
                    data.AddInParam("MOBILENO", SqlType.VarChar, mobileNo);
                    data.AddInParam("APPID", SqlType.VarChar, ShopConfig.AppID);
                    data.AddInParam("IP", SqlType.VarChar, sIP);
                    data.RunProc("SPWMS_OTP_GET_ATTEMPTS_V363", out dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first row is read; any further rows are ignored.
                    int attempts = dt.Rows[0]["attempts"].ToString().GetInt();
                    if (attempts < iAttemptsLimit)
                        isOK = true;
                    else
                    {
                        DateTime now = DateTime.Now;
                        // The date comes back as text and is parsed with Convert.ToDateTime; a
                        // parse failure lands in the catch and the method returns false.
                        LastReqTime = Convert.ToDateTime(dt.Rows[0]["request_date"].ToString());
                        // Either a change of calendar day or HoursLimit elapsed hours ends the
                        // block. With HoursLimit 3 and a last request at 10:00, the number is
                        // still blocked at 12:00 and allowed at 13:01. With a last request at
                        // 23:00, it is allowed at 00:30 the next day because the date rolled over.
                        if (now.Date > LastReqTime.Date || now > LastReqTime.AddHours(iHoursLimit))
                        {
                            isOK = true;
                            // ResetAttempts catches its own exceptions, so isOK stays true even if
                            // the reset fails.
                            ResetAttempts();
                        }
                    }
                }
                else
                {
                    // No row for this number, app and IP means no attempts are on record, so the
                    // request is allowed.
                    isOK = true;
                }

                // Success sends two INFO traps, one on the access code and one on the general
                // code.
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBACCESS_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.HasAttempts()", "SPWMS_OTP_GET_ATTEMPTS_V363", "SUCCESS"));
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBGENERAL_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.HasAttempts()", "SPWMS_OTP_GET_ATTEMPTS_V363", "SUCCESS"));
            }
            catch (Exception ex)
            {
                // A case-insensitive match on the message picks which single Critical trap is
                // sent. The full exception is logged in either case.
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBACCESS_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.HasAttempts()", "SPWMS_OTP_GET_ATTEMPTS_V363", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBGENERAL_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.HasAttempts()", "SPWMS_OTP_GET_ATTEMPTS_V363", "Exception>>" + ex.Message));
                }
                TextLog.DBError("", "SqlOTPSignIn", "SqlOTPSignIn.HasAttempts()|SPWMS_OTP_GET_ATTEMPTS_V363|Exception>>"+ex.ToString());
            }
            return isOK;
        }

        /// <summary>
        /// Records a new OTP for this number. Returns true only when the procedure's OUTPUT is
        /// exactly "1", and false for any other output or an exception.
        /// </summary>
        public bool SetOTPAttempt(string OTP)
        {
            bool isOK = false;
            try
            {
                // Encryption applies only when the setting is on and the OTP is not null or empty;
                // otherwise the value is sent unchanged.
                if (ShopConfig.GetConfig("ENABLE_PIN_ENCRYPT").GetBoolean() && !string.IsNullOrEmpty(OTP))
                {
                    ClsEncryptDecrypt ed = new ClsEncryptDecrypt();
                    OTP = ed.Encrypt(OTP); ed = null;
                }
                using (DBFactory data = new DBFactory("DSN_OBDEREL"))
                {
                    data.AddInParam("MOBILENO", SqlType.VarChar, mobileNo);
                    data.AddInParam("IP", SqlType.VarChar, sIP);
                    data.AddInParam("APPID", SqlType.VarChar, ShopConfig.AppID);
                    data.AddInParam("OTP", SqlType.VarChar, OTP);
                    // Sends the limit as it stands at call time, including any override set
                    // through AttemptsLimit.
                    data.AddInParam("ATTEMTSLIMIT", SqlType.VarChar, iAttemptsLimit);
                    // The request time is taken from the local clock at call time.
                    data.AddInParam("REQDARE", SqlType.DateTime, DateTime.Now);
                    data.AddOutParam("OUTPUT", SqlType.VarChar, 10);
                    data.RunProc("SPWMS_OTP_ATTEMPTS_DML_V364");
                    isOK = data.GetOutValue("OUTPUT").ToString() == "1";
                }

                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBACCESS_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.SetOTPAttempt()", "SPWMS_OTP_ATTEMPTS_DML_V364", "SUCCESS"));
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBGENERAL_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.SetOTPAttempt()", "SPWMS_OTP_ATTEMPTS_DML_V364", "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBACCESS_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.SetOTPAttempt()", "SPWMS_OTP_ATTEMPTS_DML_V364", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBGENERAL_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.SetOTPAttempt()", "SPWMS_OTP_ATTEMPTS_DML_V364", "Exception>>" + ex.Message));
                }
                TextLog.DBError("", "Database", "SqlOTPSignIn.SetOTPAttempt()|SPWMS_OTP_ATTEMPTS_DML_V364|Exception>>" + ex.ToString());
            }
            return isOK;
        }

        /// <summary>
        /// Sends LastReqTime together with the current time and returns nothing. Callers cannot
        /// tell whether it succeeded, because failures only produce a trap and a log entry.
        /// </summary>
        public void DecrementAttempt()
        {
            try
            {
                using (DBFactory data = new DBFactory("DSN_OBDEREL"))
                {
                    data.AddInParam("MOBILENO", SqlType.VarChar, mobileNo);
                    data.AddInParam("IP", SqlType.VarChar, sIP);
                    data.AddInParam("APPID", SqlType.VarChar, ShopConfig.AppID);
                    data.AddInParam("LASTREQDARE", SqlType.DateTime, LastReqTime);
                    data.AddInParam("REQDARE", SqlType.DateTime, DateTime.Now);
                    data.RunProc("SPWMS_OTP_ATTEMPTS_DEC_V363");
                }
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBACCESS_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.DecrementAttempt()", "SPWMS_OTP_ATTEMPTS_DEC_V363", "SUCCESS")); 
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBGENERAL_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.DecrementAttempt()", "SPWMS_OTP_ATTEMPTS_DEC_V363", "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBACCESS_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.DecrementAttempt()", "SPWMS_OTP_ATTEMPTS_DEC_V363", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBGENERAL_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.DecrementAttempt()", "SPWMS_OTP_ATTEMPTS_DEC_V363", "Exception>>" + ex.Message));
                }
                TextLog.DBError("", "Database", "SqlOTPSignIn.DecrementAttempt()|SPWMS_OTP_ATTEMPTS_DEC_V363|Exception>>" + ex.ToString());
            }
        }

        /// <summary>
        /// Also called from HasAttempts when a block has expired. Like DecrementAttempt it returns
        /// nothing, and failures are only trapped and logged.
        /// </summary>
        public void ResetAttempts()
        {
            try
            {
                using (DBFactory data = new DBFactory("DSN_OBDEREL"))
                {
                    data.AddInParam("MOBILENO", SqlType.VarChar, mobileNo);
                    data.AddInParam("IP", SqlType.VarChar, sIP);
                    data.AddInParam("APPID", SqlType.VarChar, ShopConfig.AppID);
                    data.AddInParam("REQDARE", SqlType.DateTime, DateTime.Now);
                    data.RunProc("SPWMS_OTP_RESET_V363");
                }
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBACCESS_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.ResetAttempts()", "SPWMS_OTP_RESET_V363", "SUCCESS"));
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBGENERAL_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.ResetAttempts()", "SPWMS_OTP_RESET_V363", "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBACCESS_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.ResetAttempts()", "SPWMS_OTP_RESET_V363", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBGENERAL_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.ResetAttempts()", "SPWMS_OTP_RESET_V363", "Exception>>" + ex.Message));
                }
                TextLog.DBError("", "Database", "SqlOTPSignIn.ResetAttempts()|SPWMS_OTP_RESET_V363|Exception>>" + ex.ToString());
            }
        }

        /// <summary>
        /// Applies the same encryption as SetOTPAttempt under the same setting, so both procedures
        /// receive the OTP in the same form. This step runs before the try, so an exception from
        /// encryption reaches the caller instead of being logged.
        /// </summary>
        public bool ValidateOTP(string OTP)
        {
            bool isOK = false;
            if (ShopConfig.GetConfig("ENABLE_PIN_ENCRYPT").GetBoolean() && !string.IsNullOrEmpty(OTP))
            {
                ClsEncryptDecrypt ed = new ClsEncryptDecrypt();
                OTP = ed.Encrypt(OTP); ed = null;
            }
            try
            {
                using (DBFactory data = new DBFactory("DSN_OBDEREL"))
                {
                    data.AddInParam("MOBILENO", SqlType.VarChar, mobileNo);
                    data.AddInParam("IP", SqlType.VarChar, sIP);
                    data.AddInParam("APPID", SqlType.VarChar, ShopConfig.AppID);
                    data.AddInParam("OTP", SqlType.VarChar, OTP);
                    data.AddInParam("REQDARE", SqlType.DateTime, DateTime.Now);
                    data.AddOutParam("OUTPUT", SqlType.VarChar, 10);
                    data.RunProc("SPWMS_OTP_VALIDATE_V363");
                    // Any OUTPUT other than exactly "1" means the OTP is not accepted. An
                    // exception also leaves the result false.
                    isOK = data.GetOutValue("OUTPUT").ToString() == "1";
                }
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBACCESS_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.ValidateOTP()", "SPWMS_OTP_VALIDATE_V363", "SUCCESS"));
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBGENERAL_SUCCESS, 
                    TrapList.GetMessageDB("SqlOTPSignIn.ValidateOTP()", "SPWMS_OTP_VALIDATE_V363", "SUCCESS")); 
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBACCESS_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.ValidateOTP()", "SPWMS_OTP_VALIDATE_V363", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBGENERAL_SUCCESS, 
                        TrapList.GetMessageDB("SqlOTPSignIn.ValidateOTP()", "SPWMS_OTP_VALIDATE_V363", "Exception>>" + ex.Message));
                }
                TextLog.DBError("", "Database", "SqlOTPSignIn.ValidateOTP()|SPWMS_OTP_VALIDATE_V363|Exception>>" + ex.ToString());
            }
            return isOK;
        }
    }
}
