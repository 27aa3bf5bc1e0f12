/*
 * Holds migration settings with their defaults. OstFilePath is a second name for PstFilePath, so
 * both read and write one stored path.
 */
namespace RalmeRex.Models
{
    public class MigrationConfig
    {
        public string PstFilePath { get; set; } = "";

        // OLM migration settings
        public int BatchSize { get; set; } = 5;
        public bool SkipSystemFolders { get; set; } = true;

        /// <summary>
        /// This is never below 20: with 8 processors it is 20, and with 32 it is 32.
        /// </summary>
        public int MaxConcurrentRequests { get; set; } = Math.Max(Environment.ProcessorCount, 20); // Default parallel requests
        public int RateLimitDelayMs { get; set; } = 100;
        public bool UseGraphBatchRequests { get; set; } = true;
        public int GraphBatchSize { get; set; } = 20;
        public int BatchDelayMs { get; set; } = 200;
        public SystemFolderSettings SystemFolderSettings { get; set; } = new SystemFolderSettings();

        /// <summary>
        /// It has no storage of its own, so setting either name changes both.
        /// </summary>
        public string OstFilePath
        {
            get { return PstFilePath; }
            set { PstFilePath = value; }
        }

        public bool MigrateSystemFolders { get; set; }
    }


}
