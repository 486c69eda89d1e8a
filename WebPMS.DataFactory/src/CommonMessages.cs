/*
 * Loads every configured message row from the OBDEREL database through one stored procedure call,
 * and looks up a single message by key and language. GetAllErrorMessages maps each row into a
 * MessageProp and stores the list in application state, where all requests share it.
 * GetErrorMessage reads that shared list first and reloads it through GetAllErrorMessages only
 * when the list is missing or empty, then filters it in memory.
 */
using IMI.SqlWrapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;

namespace WebPMS.DataFactory
{
    /// <summary>
    /// Loads configured error messages and caches them in application state under
    /// OBDEREL_COMMON_MESSAGES.
    /// </summary>
    public class CommonMessages
    {
        public static List<MessageProp> GetAllErrorMessages()
        {
            List<MessageProp> messages = new List<MessageProp>();

            try
            {
                using (DBFactory db = new DBFactory("DSN_OBDEREL"))
                {
                    IDataReader reader = null;
                    // Key and language filtering is done in memory by GetErrorMessage, not by this
                    // call.
                    db.AddInParam("ACTION", SqlType.NVARCHAR, "ALL");
                    db.AddInParam("MESSAGEKEY", SqlType.NVARCHAR, string.Empty);
                    db.AddInParam("LANGUAGECODE", SqlType.NUMERIC, 0);
                    db.RunProc("SPWMS_GET_MESSAGES_V1", out reader, 1);

                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            MessageProp message = new MessageProp();
                            message.EventType = reader["EVENTTYPE"].ToString();
                            message.Message = reader["MESSAGE"].ToString();
                            // Keys are trimmed here so that padded database values still match in
                            // the comparison done by GetErrorMessage.
                            message.MessageKey = reader["MESSAGEKEY"].ToString().Trim();
                            message.MessageCode = Convert.ToInt32(reader["MESSAGECODE"]);
                            message.LanguageCode = Convert.ToInt32(reader["LANGUAGECODE"]);
                            message.HttpStatusCode = Convert.ToInt32(reader["HTTPSTATUSCODE"]);
                            messages.Add(message);
                        }

                        // The list is cached only after every row has been read. If a row throws,
                        // the catch skips this line, nothing is cached and the partly filled list
                        // is returned. An empty result is cached as an empty list.
                        HttpContext.Current.Application["OBDEREL_COMMON_MESSAGES"] = messages;
                    }
                    if (reader != null) reader.Close();
                }
            }
            catch (Exception ex) 
            {
                TextLog.Error(string.Empty, "CommonMessages", " Error" + ex.Message + " Trace " + ex.StackTrace);                
            }
            return messages;
        }

        public static MessageProp GetErrorMessage(string messageKey, int langCode)
        {
            MessageProp message = null;
            try
            {
                List<MessageProp> messages = null;

                if (HttpContext.Current.Application["OBDEREL_COMMON_MESSAGES"] != null)
                    messages = (List<MessageProp>)HttpContext.Current.Application["OBDEREL_COMMON_MESSAGES"];


                // An empty cached list counts as missing, so with no configured messages each
                // lookup queries the database again.
                if (messages == null || messages.Count == 0)
                    messages = GetAllErrorMessages();

                // Keys are compared without regard to case, but the language must match exactly.
                // For example, key "login" with langCode 1 matches a row keyed "LOGIN" only if
                // that row's LanguageCode is 1.
                message = messages.Where(c => c.MessageKey.ToUpper() == messageKey.ToUpper() && c.LanguageCode == langCode).FirstOrDefault();
                           
                if (message == null)
                {
                    message = new MessageProp();
                    message.EventType = "INFO";
                    message.MessageCode = -1;
                    message.Message = "No Error message has been configured.";
                }

            }
            catch (Exception ex) 
            {
                TextLog.Error(string.Empty, "CommonMessages", "key:"+ messageKey + " | Error" + ex.Message + " | Trace " + ex.StackTrace);
            }
           return message;
        }
    }
}
