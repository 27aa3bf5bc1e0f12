namespace RalmeRex.Pages
{
    // What the archive-selection step hands to MigrationHelper: the chosen archive path and its modes.
    public static class SelectToTaskPage
    {
        public static string PstPath { get; set; } = "";

        public enum PstMode
        {
            File,
            Folder
        }

        public enum CalendarOption
        {
            None,
            All
        }
    }
}
