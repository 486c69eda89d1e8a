/*
 * Loads promo-code-to-URL pairs from the OBDEREL database, publishes the list in ASP.NET
 * application state under CODE_URL, and returns it. The list is fully built before it is stored
 * under the application lock. Other requests therefore read either the previous list or the new
 * one as a whole. If the query or the row loop throws, application state is left as it was.
 */
using IMI.SqlWrapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;

namespace WebPMS.DataFactory
{
    public class SqlPromoLink
    {
        /// <summary>
        /// Static, so it keeps no state of its own; the shared copy lives only in application
        /// state.
        /// </summary>
        public static List<UrlCode> LoadCodeUrls()
        {
            List<UrlCode> cUrls = new List<UrlCode>();
            try
            {
                DataTable dt = new DataTable();
                using (DBFactory data = new DBFactory("DSN_OBDEREL"))
                {
                    data.RunProc("SPWMS_PROMO_CODE_LINK_V363", out dt);
                }                
                // An empty or missing result still stores an empty list, replacing whatever was
                // cached before.
                if(dt !=null && dt.Rows.Count > 0)
                {
                    foreach(DataRow dr in dt.Rows)
                    {
                        cUrls.Add(new UrlCode() { Code = dr["CODE"].ToString(), Url = dr["URL"].ToString() });
                    }                
                }
                // Errors while storing are swallowed so the list is still returned. The finally
                // block releases the lock taken by Lock.
                try
                {
                    HttpContext.Current.Application.Lock();
                    HttpContext.Current.Application["CODE_URL"] = cUrls;
                }
                catch
                {
                }
                finally
                {
                    HttpContext.Current.Application.UnLock();
                }

                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBACCESS_FAILURE, 
                    TrapList.GetMessageDB("SqlPromoLink.LoadCodeUrls()", "SPWMS_PROMO_CODE_LINK_V363", "SUCCESS"));
                SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.INFO, (int)eTrap.DBGENERAL_FAILURE, 
                    TrapList.GetMessageDB("SqlPromoLink.LoadCodeUrls()", "SPWMS_PROMO_CODE_LINK_V363", "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBACCESS_FAILURE, 
                        TrapList.GetMessageDB("SqlPromoLink.LoadCodeUrls()", "SPWMS_PROMO_CODE_LINK_V363", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.DBAccess, eTrapLevel.Critical, (int)eTrap.DBGENERAL_FAILURE, 
                        TrapList.GetMessageDB("SqlPromoLink.LoadCodeUrls()", "SPWMS_PROMO_CODE_LINK_V363", "Exception>>" + ex.Message));
                }
                TextLog.DBError("", "Database", "SqlPromoLink.LoadCodeUrls()|SPWMS_PROMO_CODE_LINK_V363|Exception>>" + ex.ToString());
            }
            // After an exception this list may be empty or hold only the rows read before the
            // failure.
            return cUrls;
        }
    }
}
