/*
 * Sends each exception's full text, stamped with the local time, to LoggingHelper for one log file
 * under local application data.
 */
using System;
using System.IO;

namespace RalmeRex.Helpers
{
    public static class ErrorLogService
    {
        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NordeLix OLM to Office 365 Migration Tool", "error.log");

        public static void Log(Exception ex)
        {
            LoggingHelper.Log(LogFilePath, $"{DateTime.Now} {ex}");
        }
    }
}
