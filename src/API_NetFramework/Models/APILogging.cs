using System;
using System.Diagnostics;
using System.Net.Http;

namespace API_NetFramework.Models
{
    // Writes the API's log entries with time, level, the request's method and URL, through
    // System.Diagnostics.Trace (the listener in Web.config writes them under App_Data).
    public static class APILogging
    {
        public static void Log(HttpRequestMessage request, string message, LogLevelType level)
        {
            Write(request, level, message);
        }

        public static void DocLog(HttpRequestMessage request, string partnernr, string message, string dokumentid, LogLevelType level)
        {
            Write(request, level, message + " | Partner " + partnernr + " | Dokument " + dokumentid);
        }

        private static void Write(HttpRequestMessage request, LogLevelType level, string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + level + " | API | " + request?.Method + " " + request?.RequestUri + " | " + message);
            Trace.Flush();
        }
    }
}
