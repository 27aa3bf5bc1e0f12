using System;
using System.IO;

namespace RalmeRex.Helpers
{
    public static class LoggingHelper
    {
        private static readonly object _lock = new object();

        // Appends one line to a migration log; a log that can't be written never stops the migration.
        public static void Log(string logPath, string text)
        {
            if (string.IsNullOrEmpty(logPath))
                return;

            try
            {
                lock (_lock)
                {
                    var folder = Path.GetDirectoryName(logPath);
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);

                    File.AppendAllText(logPath, text + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
