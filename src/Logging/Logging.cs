/*
 * Formats each log entry as one line (millisecond local timestamp, level, source, any ids,
 * message) and writes it to Trace. The three small classes fix the level and the order of the ids.
 */
using System;
using System.Diagnostics;

namespace Logging
{
    // The document service's log: each entry goes to System.Diagnostics.Trace, whose listener in
    // Web.config writes it to a file under App_Data.
    public static class LogWriter
    {
        public static void Write(string level, string source, string message, params string[] ids)
        {
            // Every id adds a field even when empty: APIDocLog.Info("m", "s", "g") gives "... |
            // Info | s | g |  | m".
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + level + " | " + source + " | " + string.Join(" | ", ids) + " | " + message);
            // Flushing makes each line reach the listeners at once.
            Trace.Flush();
        }
    }

    public static class APIDocLog
    {
        /// <summary>
        /// Ids are written in the order guid, then dokumentid.
        /// </summary>
        public static void Info(string message, string source, string guid, string dokumentid = "") => LogWriter.Write("Info", source, message, guid, dokumentid);
        public static void Debug(string message, string source, string guid, string dokumentid = "") => LogWriter.Write("Debug", source, message, guid, dokumentid);
        public static void Error(string message, string source, string guid, string dokumentid = "") => LogWriter.Write("Error", source, message, guid, dokumentid);
    }

    public static class DocLog
    {
        /// <summary>
        /// Ids are written in the order dokumentid, then partnernr.
        /// </summary>
        public static void Info(string message, string source, string dokumentid, string partnernr) => LogWriter.Write("Info", source, message, dokumentid, partnernr);
    }

    public static class Logging
    {
        public static void Debug(string message, string source, string dokumentid = "") => LogWriter.Write("Debug", source, message, dokumentid);
    }
}
