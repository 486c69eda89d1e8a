using System;
using IMI.SqlWrapper;
using WebPMS.Config;
using WebPMS.Classes;

namespace WebPMS.DataFactory
{
    /// <summary>
    /// Request limits are checked per key, request type and client IP address.
    /// </summary>
    public static class SqlReqLimiter
    {
        /// <summary>
        /// Checks whether a Workspace/Application has reached its request limit for the given request type and IP address.
        /// </summary>
        private static bool IsRequestMaxLimitReached(string workspaceId, string key, string ipAddress)
        {
            bool success = false;

            try
            {
                using (DBFactory db = new DBFactory("DSN_OBDEREL"))
                {
                    db.AddOutParam("RES", SqlType.NUMERIC, 3);
                    // Int64.Parse throws on a missing or non-numeric OPSPID; the catch then
                    // reports the limit as not reached.
                    db.AddInParam("OPSPID", SqlType.BIGINT, Int64.Parse(ShopConfig.OPSPID));                
                    db.AddInParam("WORKSPACE", SqlType.NVARCHAR, workspaceId);
                    // The request type is sent upper-cased so checks and updates share one counter
                    // regardless of caller casing.
                    db.AddInParam("REQTYPE", SqlType.NVARCHAR, key.ToUpper());   // upper case for checking & updating
                    db.AddInParam("REQDATE", SqlType.DATETIME, System.DateTime.Now);
                    db.AddInParam("IPADDRESS", SqlType.NVARCHAR, ipAddress);                    
                    db.RunProc("SPWMS_IP_CHECK_V3635");
                    // Only RES equal to 1 means the limit is reached; any failure leaves false, so
                    // requests are allowed.
                    success = (db.GetOutValue("RES").ToString().GetInt() == 1) ? true : false;
                }
            }
            catch (Exception exp)
            {
                TextLog.DBError(workspaceId, "Database", "SqlDBShopActions.IsRequestMaxLimitReached()|SPWMS_IP_CHECK_V3635|Exception>>" + exp.ToString());
            }
            
            return success;
        }

        /// <summary>
        /// Check if the application has reached requests limit
        /// </summary>
        public static bool IsAppMaxLimitReached()
        {
            // Application limiting is off unless LIMIT_APP_REQUESTS reads as true.
            if (!ShopConfig.Get("LIMIT_APP_REQUESTS").GetBoolean()) 
                return false;
            else
                return IsMaxLimitReached("APPLICATION", ObderelContext.Instance.IP);
        }

        /// <summary>
        /// Check if the workspace has reached requests limit
        /// </summary>
        public static bool IsMaxLimitReached(string keyName)
        {
            return IsMaxLimitReached(keyName, ObderelContext.Instance.IP); 
        }

        /// <summary>
        /// Check if the workspace has reached requests limit 
        /// </summary>
        public static bool IsMaxLimitReached(string keyName, string ip)
        {
            string key = ShopConfig.Get("LIMIT_APP_REQUEST_KEY");

            // When no limit key is configured, the application ID is used as the key.
            if (string.IsNullOrEmpty(key))
                key = ShopConfig.AppID;

            return IsRequestMaxLimitReached(key, keyName, ip);
        }
    }
}
