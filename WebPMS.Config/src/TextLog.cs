/*
 * Each level method passes its level name to Write. Write finds the log folder, builds the day's
 * file name and appends one line of time, level, workspace and message. The category only names
 * the file and is not written into the line.
 */
using System;
using System.IO;
using WebPMS.Classes;

namespace WebPMS.Config
{
    /// <summary>
    /// Appends time-stamped lines to a daily file per category under the LOG_PATH setting:
    /// {LOG_PATH}/{category}_{yyyyMMdd}.log. Logging never throws.
    /// </summary>
    public static class TextLog
    {
        /// <summary>
        /// Serializes appends from concurrent threads of this process, so lines do not interleave
        /// or fail on a file held by another append; writers in other processes are not covered.
        /// </summary>
        private static readonly object fileLock = new object();

        public static void Info(string workspaceId, string category, string message)
        {
            Write("INFO", workspaceId, category, message);
        }

        public static void Error(string workspaceId, string category, string message)
        {
            Write("ERROR", workspaceId, category, message);
        }

        public static void Exception(string workspaceId, string category, string message)
        {
            Write("EXCEPTION", workspaceId, category, message);
        }

        public static void DBError(string workspaceId, string category, string message)
        {
            Write("DBERROR", workspaceId, category, message);
        }

        private static void Write(string level, string workspaceId, string category, string message)
        {
            try
            {
                string folder = ShopConfig.MapPath(ShopConfig.Get("LOG_PATH"));
                // An unset LOG_PATH reads as "" and MapPath keeps it "", which turns logging off.
                if (folder == string.Empty) return;
                Directory.CreateDirectory(folder);
                // The file date here and the line's stamp below come from two reads of the local
                // clock. A line written across midnight can therefore land in the earlier day's
                // file with the later date.
                string file = Path.Combine(folder, category + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (fileLock)
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}|{1}|{2}|{3}{4}", DateTime.Now, level, workspaceId, message, Environment.NewLine));
            }
            catch { }
        }
    }
}
