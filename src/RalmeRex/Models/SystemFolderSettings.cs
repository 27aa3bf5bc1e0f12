/*
 * Switches that choose whether the calendar, contacts and tasks folders migrate; all three default
 * to on.
 */
namespace RalmeRex.Models
{
    public class SystemFolderSettings
    {
        public bool MigrateCalendar { get; set; } = true;
        public bool MigrateContacts { get; set; } = true;
        public bool MigrateTasks { get; set; } = true;
    }
}
