using System.Net.Http;
using Logging;

namespace API_NetFramework.Models
{
    // Writes the API's log entries with their level and the request's method and URL through the
    // service's log (Logging.LogWriter).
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
            LogWriter.Write(level.ToString(), "API", message, request?.Method + " " + request?.RequestUri);
        }
    }
}
