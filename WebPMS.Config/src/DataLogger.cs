/*
 * Fills a text template taken from configuration with values about the current request and user,
 * then pushes the result onto a message queue through Tools.MSMQPush. The DBLogger handed to the
 * constructor supplies most values. FillValues also reads HttpContext.Current (session, headers,
 * URL and user agent), ShopConfig, the logged-in user from CacheInfo, and the clock. Each !NAME!
 * placeholder is replaced in turn, mostly by a value whose single quotes ParseSQL has doubled, and
 * several values are capped in length first. SendQuery is the public entry point: it runs
 * FillValues, then the push, and discards any exception.
 */
namespace WebPMS.Config
{
    using System;
    using System.Web;
    using WebPMS.Classes;

    public class DataLogger
    {
        /// <summary>
        /// The initializer's instance is replaced by the constructor's argument. FillValues writes
        /// UNKNOWN defaults into this object, so the caller's DBLogger is changed as well.
        /// </summary>
        private DBLogger msgLog = new DBLogger();

        public DataLogger(DBLogger dbLogger)
        {

            msgLog = dbLogger;
        }

      
        /// <summary>
        /// Nothing is queued unless the template, queue and label are all non-empty; logType is not
        /// read here. Any exception from filling or pushing is discarded, so logging does not
        /// surface an error to the caller.
        /// </summary>
        public void SendQuery(DBLogger.eLogType logType, string Query, string sLabel,string sQueue)
        {
            try
            {

                if (Query != string.Empty && sQueue != string.Empty && sLabel != string.Empty)
                {
                    FillValues(ref Query);
                    Tools.MSMQPush(sQueue, sLabel, Query);
                }
            }
            catch
            {
            }

        }
       
        private string ParseSQL(string str)
        {
            // Doubles each single quote so a value can sit inside a quoted SQL string literal in
            // the template; for example, O'Neil becomes O''Neil.
            return str.Replace("'", "''");
        }

        /// <summary>
        /// Query is passed by ref and reassigned after every Replace. An exception part way through
        /// therefore stops further substitution but keeps the replacements already made, and
        /// SendQuery still pushes that partly filled text. Placeholders that no branch fills stay
        /// in the text as written.
        /// </summary>
        private void FillValues(ref string Query)
        {
            try
            {
                // Empty mobile, user and login ids are set to UNKNOWN on the shared DBLogger
                // before substitution, so those three placeholders get a non-empty value.
                if (string.IsNullOrEmpty(msgLog.MobileNo))
                    msgLog.MobileNo = "UNKNOWN";

                if (string.IsNullOrEmpty(msgLog.UserId))
                    msgLog.UserId = "UNKNOWN";

                if (string.IsNullOrEmpty(msgLog.LoginId))
                    msgLog.LoginId = "UNKNOWN";


                // start of update values

                Query = Query.Replace("!MOBILENO!", ParseSQL(msgLog.MobileNo));
                Query = Query.Replace("!USERID!", ParseSQL(msgLog.UserId));
                Query = Query.Replace("!LOGINID!", ParseSQL(msgLog.LoginId));
                Query = Query.Replace("!LOGTIME!", ParseSQL(msgLog.Logtime));
                Query = Query.Replace("!PUBLICIP!", ParseSQL(msgLog.PublicIP));
                Query = Query.Replace("!CLIENTIP!", ParseSQL(msgLog.ClientIP));
                Query = Query.Replace("!APPID!", ParseSQL(msgLog.AppId));
                Query = Query.Replace("!LANGID!", ParseSQL(msgLog.LangId));

                // An empty page group is written as the literal Other, with no quote doubling.
                if (!string.IsNullOrEmpty(msgLog.PageGroup))
                    Query = Query.Replace("!PGGRP!", ParseSQL(msgLog.PageGroup));
                else
                    Query = Query.Replace("!PGGRP!", "Other");

                string pagename = msgLog.PageName;
                // Page name, message and browser are each handled the same way when longer than
                // 250 characters: they are trimmed and cut to 250. For example, a 300-character
                // message keeps the first 250 characters of its trimmed text.
                if (pagename.Length > 250)
                    pagename = pagename.Trim().Substring(0, 250);
                Query = Query.Replace("!PAGENAME!", ParseSQL(pagename));

                string message = msgLog.Message;
                if (message.Length > 250)
                    message = message.Trim().Substring(0, 250);
                Query = Query.Replace("!MESSAGE!", ParseSQL(message));

                // A missing User-Agent header becomes an empty string rather than null, so the
                // length check can run.
                string browser = HttpContext.Current.Request.UserAgent ?? string.Empty;
                if (browser.Length > 250)
                    browser = browser.Trim().Substring(0, 250);
                Query = Query.Replace("!BROWSER!", ParseSQL(browser));

                Query = Query.Replace("!ACTION!", ParseSQL(msgLog.Action));
                Query = Query.Replace("!METHODNAME!", ParseSQL(msgLog.MethodName));

                Query = Query.Replace("!USERNAME!", ParseSQL(msgLog.UserName));
               
                Query = Query.Replace("!WORKSPACE!", ParseSQL(msgLog.Workspace));
               
                Query = Query.Replace("!CID!", ParseSQL(msgLog.ContentId));

                Query = Query.Replace("!TRANSID!", ParseSQL(msgLog.TransId));

                Query = Query.Replace("!OPSPID!", ParseSQL(WebPMS.Classes.ShopConfig.OPSPID));
                // The environment is written as LIVE or STAGE, depending on ShopConfig.IsLive.
                Query = Query.Replace("!ENVIRONMENT!", ParseSQL(WebPMS.Classes.ShopConfig.IsLive ? "LIVE" : "STAGE"));

                // !SESSION! takes this request's ASP.NET session ID. !SESSIONID! takes the
                // DBLogger value, which the audit loggers set from the logged-in user or from the
                // same session ID.
                Query = Query.Replace("!SESSION!", ParseSQL(HttpContext.Current.Session.SessionID));
                Query = Query.Replace("!SESSIONID!", ParseSQL(msgLog.SessionId));
                // A missing or empty UMP_SERVICE_ID session entry is written as 0.
                if (HttpContext.Current.Session["UMP_SERVICE_ID"] != null && HttpContext.Current.Session["UMP_SERVICE_ID"].ToString().Length > 0)
                    Query = Query.Replace("!SERVICEID!", ParseSQL(HttpContext.Current.Session["UMP_SERVICE_ID"].ToString()));
                else
                    Query = Query.Replace("!SERVICEID!", "0");

                #region LNKCATG MGR
                // The lnkcatg query value defaults to none and is trimmed and capped at 50
                // characters.
                string linkcatg = ReqUrl.QueryString("lnkcatg");
                if (string.IsNullOrEmpty(linkcatg)) linkcatg = "none";
                if (linkcatg.Length > 50) linkcatg = linkcatg.Trim().Substring(0, 50);
                Query = Query.Replace("!LNKCATG!", ParseSQL(linkcatg));
                #endregion

                #region PromoId Mgr.
                string promoId = msgLog.PromoId;
                // Caps are 10 characters for the promo id, 250 for search text, 3 for category
                // type and 50 for content type; for example, a category type of MOVIE becomes MOV.
                // Search text, category type and content type are cut without trimming.
                if (promoId.Length > 10) promoId = promoId.Trim().Substring(0, 10);
                Query = Query.Replace("!PROMOID!", ParseSQL(promoId));
                #endregion
                string search_Text = msgLog.SearchText;
                if (search_Text.Length > 250) search_Text = search_Text.Substring(0, 250);
                Query = Query.Replace("!SEARCHTEXT!", ParseSQL(search_Text));

                #region cattype mgr.
                string cattype = msgLog.Cattype;
                if (cattype.Length > 3) cattype = cattype.Substring(0, 3);
                Query = Query.Replace("!CATTYPE!", ParseSQL(cattype));
                #endregion

                #region contenttype mgr.
                string content_type = msgLog.ContentType;
                if (content_type.Length > 50) content_type = content_type.Substring(0, 50);
                Query = Query.Replace("!CONTTYPE!", ParseSQL(content_type));
                #endregion

                #region GUID
                // The GUID and the tick count are computed only when the template contains their
                // placeholders; ticks come from DateTime.Now.
                if (Query.IndexOf("!GUID!") > -1)
                    Query = Query.Replace("!GUID!", ParseSQL(Tools.GetGUID()));
                #endregion

                if (Query.IndexOf("!TICKS!") > -1)
                    Query = Query.Replace("!TICKS!", ParseSQL(DateTime.Now.Ticks.ToString()));

                #region Refer to IMSI/APN Header Param
                // The IMSI and APN request headers fill their placeholders, or an empty string
                // does when the header is absent or empty.
                if (Query.IndexOf("!HDR_IMSI!") > -1)
                {
                    if (HttpContext.Current.Request.Headers["IMSI"] != null && HttpContext.Current.Request.Headers["IMSI"].ToString() != "")
                        Query = Query.Replace("!HDR_IMSI!", ParseSQL(HttpContext.Current.Request.Headers["IMSI"].ToString()));
                    else
                        Query = Query.Replace("!HDR_IMSI!", "");
                }
                if (Query.IndexOf("!HDR_APN!") > -1)
                {
                    if (HttpContext.Current.Request.Headers["APN"] != null && HttpContext.Current.Request.Headers["APN"].ToString() != "")
                        Query = Query.Replace("!HDR_APN!", ParseSQL(HttpContext.Current.Request.Headers["APN"].ToString()));
                    else
                        Query = Query.Replace("!HDR_APN!", "");
                }
                #endregion

                #region Refer to QUERYSTRING Param
                // First, each password-like parameter present in the request is masked through
                // Tools.RemoveAddUrlQueryParam with xxxxx. Then only the text after the first ? is
                // kept, capped at 250 characters. A URL with no ? gives an empty value.
                // HttpRequest's indexer searches the query string, form, cookies and server
                // variables, so a password sent only in a form also triggers the masking call.
                if (Query.IndexOf("!QUERYSTRING!") > -1)
                {
                    string logstr = HttpContext.Current.Request.Url.ToString();
                    if (logstr.IndexOf("?") > -1)
                    {
                        //masking passwords
                        if (HttpContext.Current.Request["confirmpwd"] != null) logstr = Tools.RemoveAddUrlQueryParam(logstr, "confirmpwd", "xxxxx");
                        if (HttpContext.Current.Request["pwd"] != null) logstr = Tools.RemoveAddUrlQueryParam(logstr, "pwd", "xxxxx");
                        if (HttpContext.Current.Request["password"] != null) logstr = Tools.RemoveAddUrlQueryParam(logstr, "password", "xxxxx");
                        if (HttpContext.Current.Request["login_password"] != null) logstr = Tools.RemoveAddUrlQueryParam(logstr, "login_password", "xxxxx");
                        if (HttpContext.Current.Request["oldpwd"] != null) logstr = Tools.RemoveAddUrlQueryParam(logstr, "oldpwd", "xxxxx");
                        if (HttpContext.Current.Request["newpwd"] != null) logstr = Tools.RemoveAddUrlQueryParam(logstr, "newpwd", "xxxxx");

                        logstr = logstr.Substring(logstr.IndexOf("?") + 1);
                        if (logstr.Length > 250) logstr = logstr.Substring(0, 250);
                        Query = Query.Replace("!QUERYSTRING!", ParseSQL(logstr));
                    }
                    else
                    {
                        Query = Query.Replace("!QUERYSTRING!", "");
                    }
                }
                #endregion

                string channel = string.Empty;
                // The X-OS header decides the channel when present. Otherwise a mobile device uses
                // the ostype query value, or WAP when that is absent, and any other client gets
                // WEB. The result is capped at 20 characters.
                if (HttpContext.Current.Request.Headers["X-OS"] != null && HttpContext.Current.Request.Headers["X-OS"].ToString() != "")
                    channel = HttpContext.Current.Request.Headers["X-OS"].ToString().Trim();
                else
                {
                    if (Tools.IsMobileDevice())
                    {
                        if (HttpContext.Current.Request.QueryString["ostype"] != null && HttpContext.Current.Request.QueryString["ostype"].ToString() != "")
                            channel = HttpContext.Current.Request.QueryString["ostype"].ToString().Trim();
                        else
                            channel = "WAP";
                    }
                    else
                    {
                        channel = "WEB";
                    }

                }

                if (channel.Length > 20) channel = channel.Substring(0, 20);
                Query = Query.Replace("!CHANNEL!", ParseSQL(channel));

                Query = Query.Replace("!USERAGENT!", ParseSQL(ObderelContext.Instance.UserAgentName));
                // !HOSTIP! repeats the client IP. !DATE! is the server clock formatted as
                // yyyy-MM-dd HH:mm:ss.fff and is inserted without quote doubling, since that
                // format contains no quotes.
                Query = Query.Replace("!HOSTIP!", ParseSQL(msgLog.ClientIP));
                Query = Query.Replace("!DATE!", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));


                // AuditType carries the message text. Only when it splits on | into exactly two
                // parts are !TYPE! and !RESPONSETIME! filled; for example, LOGIN|120 gives LOGIN
                // and 120. Any other shape leaves both placeholders untouched.
                if (msgLog.AuditType.Split('|').Length == 2)
                {
                    Query = Query.Replace("!TYPE!", ParseSQL(msgLog.AuditType.Split('|')[0]));
                    Query = Query.Replace("!RESPONSETIME!", ParseSQL(msgLog.AuditType.Split('|')[1]));
                }

                // The logged-in user is fetched only when a team, group, client or node
                // placeholder is present. When the user has custom data, non-empty DBLogger team
                // and group ids take precedence over the user's teamid and groupid entries, and
                // missing values become 0. The client id comes from the tenantid entry.
                if (Query.IndexOf("!TEAMID!") > -1 || Query.IndexOf("!GROUPID!") > -1 || Query.IndexOf("!CLIENTID!") > -1 || Query.IndexOf("!NODE!") > -1)
                {
                    LoggedUser objUser = CacheInfo.GetLoggedUser();
                    if (objUser != null)
                    {
                        if (objUser.CustomData != null)
                        {
                            if (string.IsNullOrEmpty(msgLog.TeamId))
                            {
                                if (!string.IsNullOrEmpty(DictionaryHelper.GetValue(objUser.CustomData, "teamid")))
                                {
                                    Query = Query.Replace("!TEAMID!", ParseSQL(DictionaryHelper.GetValue(objUser.CustomData, "teamid")));
                                }
                                else
                                    Query = Query.Replace("!TEAMID!", "0");
                            }
                            else
                            {
                                Query = Query.Replace("!TEAMID!", ParseSQL(msgLog.TeamId));
                            }

                            if (string.IsNullOrEmpty(msgLog.GroupId))
                            {
                                if (!string.IsNullOrEmpty(DictionaryHelper.GetValue(objUser.CustomData, "groupid")))
                                {
                                    Query = Query.Replace("!GROUPID!", ParseSQL(DictionaryHelper.GetValue(objUser.CustomData, "groupid")));
                                }
                                else
                                    Query = Query.Replace("!GROUPID!", "0");
                            }
                            else
                            {
                                Query = Query.Replace("!GROUPID!", ParseSQL(msgLog.GroupId));
                            }
                            if (!string.IsNullOrEmpty(DictionaryHelper.GetValue(objUser.CustomData, "tenantid")))
                            {
                                Query = Query.Replace("!CLIENTID!", ParseSQL(DictionaryHelper.GetValue(objUser.CustomData, "tenantid")));
                            }
                            else
                                Query = Query.Replace("!CLIENTID!", "0");

                            // The node is the tenant, group or team name matching the user level
                            // CLIENT, GROUP or TEAM, or NA for any other level.
                            if (objUser.UserLevel == "CLIENT")
                            {
                                Query = Query.Replace("!NODE!", ParseSQL(DictionaryHelper.GetValue(objUser.CustomData, "tenantname")));
                            }
                            else if (objUser.UserLevel == "GROUP")
                            {
                                Query = Query.Replace("!NODE!", ParseSQL(DictionaryHelper.GetValue(objUser.CustomData, "groupname")));
                            }
                            else if (objUser.UserLevel == "TEAM")
                            {
                                Query = Query.Replace("!NODE!", ParseSQL(DictionaryHelper.GetValue(objUser.CustomData, "teamname")));
                            }
                            else
                            {
                                Query = Query.Replace("!NODE!", "NA");
                            }
                        }
                        else
                        {
                            // Without custom data, a team or group id that is 0 or empty becomes
                            // 0, the client id becomes 0, and !NODE! is not replaced in this
                            // branch.
                            if (msgLog.TeamId != "0" && !string.IsNullOrEmpty(msgLog.TeamId))
                                Query = Query.Replace("!TEAMID!", ParseSQL(msgLog.TeamId));
                            else
                                Query = Query.Replace("!TEAMID!", "0");

                            if (msgLog.GroupId != "0" && !string.IsNullOrEmpty(msgLog.GroupId))
                                Query = Query.Replace("!GROUPID!", ParseSQL(msgLog.GroupId));
                            else
                                Query = Query.Replace("!GROUPID!", "0");
                            Query = Query.Replace("!CLIENTID!", "0");
                        }
                        objUser = null;
                    }
                    else
                    {
                        // With no logged-in user, group and team ids are inserted exactly as the
                        // DBLogger holds them, the client id becomes 0 and the node becomes NA.
                        Query = Query.Replace("!GROUPID!", ParseSQL(msgLog.GroupId));
                        Query = Query.Replace("!TEAMID!", ParseSQL(msgLog.TeamId));
                        Query = Query.Replace("!CLIENTID!", "0");
                        Query = Query.Replace("!NODE!", "NA");
                    }
                }
                // The agent id is filled last, whichever user branch ran.
                Query = Query.Replace("!AGENTID!", ParseSQL(msgLog.AgentId));
            }
            catch
            {
            }
        }

        
    }
}
