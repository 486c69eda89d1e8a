/*
 * Formats trap description text for database, HTTP, source-and-destination file and single-file
 * events. Each message starts with "SP:<AppID>[<OPSPID>];" taken from ShopConfig, followed by
 * labelled fields that each end in ';' plus Environment.NewLine. For example,
 * GetMessageDB("X","P","m") yields the lines "SP:<AppID>[<OPSPID>];", "PROC:P;", "SENDER:X;" and
 * "MSG:m;". Only the database message uses upper-case labels.
 */
using System;
using WebPMS.Classes;

namespace WebPMS.Config
{
    public static class TrapList
    {
        public static string GetMessageDB(string sender, string Proc, string sMessage)
        {
            return string.Format(
                "SP:{1}[{2}];{0}PROC:{3};{0}SENDER:{4};{0}MSG:{5};{0}",
                Environment.NewLine,
                ShopConfig.AppID,
                ShopConfig.OPSPID,
                Proc,
                sender,
                sMessage
            );
        }
        public static string GetMessageHttp(string sender, string Url, string TimeTaken, string sMessage)
        {
            return string.Format(
                "SP:{1}[{2}];{0}Url:{3};{0}TimeTaken:{4};{0}Sender:{5};{0}Msg:{6};{0}",
                Environment.NewLine,
                ShopConfig.AppID,
                ShopConfig.OPSPID,
                Url,
                TimeTaken,
                sender,
                sMessage
            );
        }
        public static string GetMessageIO(string sender, string SourceFile, string DestinationFile, string sMessage)
        {
            return string.Format(
                "SP:{1}[{2}];{0}SourceFile:{3};{0}DestinationFile:{4};{0}Sender:{5};{0}Msg:{6};{0}",
                Environment.NewLine,
                ShopConfig.AppID,
                ShopConfig.OPSPID,
                SourceFile,
                DestinationFile,
                sender,
                sMessage
            );
        }
        public static string GetMessageFile(string sender, string sFile, string sMessage)
        {
            return string.Format(
                "SP:{1}[{2}];{0}SourceFile:{3};{0}Sender:{4};{0}Msg:{5};{0}",
                Environment.NewLine,
                ShopConfig.AppID,
                ShopConfig.OPSPID,
                sFile,
                sender,
                sMessage
            );
        }
    }
}
