/*
 * Reads the active workspaces for the configured OPSPID through one stored procedure and maps each
 * returned row into a Workspace. Success and failure are both reported as SNMP traps, and failures
 * are also written to the database error log. Callers always receive a list, which is empty when
 * the query fails.
 */
using System;
using System.Data;
using System.Collections.Generic;
using IMI.SqlWrapper;
using WebPMS.Classes;
using WebPMS.Config;

namespace WebPMS.DataFactory
{
    /// <summary>
    /// Reads workspace data from the OBDEREL database.
    /// </summary>
    public class SqlDBActions
    {
        public static List<Workspace> GetActiveWorkspaces()
        {
            List<Workspace> workspaces = new List<Workspace>();
            try
            {
                DataTable dt = new DataTable();

                using (DBFactory db = new DBFactory("DSN_OBDEREL"))
                {
                    // A non-numeric ShopConfig.OPSPID throws here. The outer catch handles it, so
                    // the method returns an empty list.
                    db.AddInParam("OPSPID", SqlType.BIGINT, Int64.Parse(ShopConfig.OPSPID));
                    db.RunProc("SPWMS_WS_ALL_SEL_V363", out dt);
                }

                // Success is reported under both of the trap codes that the failure branch below
                // uses, one code per line.
                SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Info, eTrap.MODIFY_GROUPUSER.GetHashCode(), TrapList.GetMessageDB("SqlDBShopActions.GetActiveWorkspaces()", "SPWMS_WS_ALL_SEL_V363", "SUCCESS"));
                SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Info, eTrap.MODIFY_GROUPUSER_CRITICAL.GetHashCode(), TrapList.GetMessageDB("SqlDBShopActions.GetActiveWorkspaces()", "SPWMS_WS_ALL_SEL_V363", "SUCCESS"));
                
                if (dt != null && dt.Rows.Count > 0)
                {
                    try
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            Workspace workspace = new Workspace();
                            workspace.Id = dr["id"].ToString().GetInt();
                            workspace.IsActive = dr["status"] != null ? dr["status"].ToString().GetBoolean() : false;
                            workspace.Name = dr["name"].ToString();
                            workspace.Lang = dr["language"].ToString();
                            workspace.Desc = dr["desc"].ToString();
                            workspaces.Add(workspace);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception exp)
            {
                // Connectivity failures are told apart only by the exception message text and are
                // reported under the MODIFY_GROUPUSER code. Any other exception goes to
                // MODIFY_GROUPUSER_CRITICAL together with its message.
                if (exp.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Critical, eTrap.MODIFY_GROUPUSER.GetHashCode(), TrapList.GetMessageDB("SqlDBShopActions.GetActiveWorkspaces()", "SPWMS_WS_ALL_SEL_V363", "Failed to Connect OBDEREL Database"));
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.Critical, eTrap.MODIFY_GROUPUSER_CRITICAL.GetHashCode(), TrapList.GetMessageDB("SqlDBShopActions.GetActiveWorkspaces()", "SPWMS_WS_ALL_SEL_V363", "Exception>>" + exp.Message));
                }

                TextLog.DBError(string.Empty, "Database", "SqlDBShopActions.GetActiveWorkspaces()|SPWMS_WS_ALL_SEL_V363|Exception>>" + exp.ToString());
            }
            return workspaces;
        }
    }
}
