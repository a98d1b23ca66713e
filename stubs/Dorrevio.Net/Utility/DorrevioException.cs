// Stand-in for the maker's Dorrevio.Net library: logs caught exceptions with their error code and severity.
using System;
using log4net;

namespace Dorrevio.Net.Utility
{
    public class DorrevioException : Exception
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioException));

        public static void LogException(string message, ERROR_CODE code, ERROR_SEVERITY severity, Exception exception)
        {
            LogException(message, null, code, severity, exception);
        }

        public static void LogException(string message, string detail, ERROR_CODE code, ERROR_SEVERITY severity, Exception exception)
        {
            log.Error($"{message} [{code}, {severity}]" + (detail == null ? "" : $" {detail}"), exception);
        }
    }
}
