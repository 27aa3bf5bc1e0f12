/*
 * Maps a file extension to a named icon geometry, which it looks up in the running application's
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RalmeRex.Helpers
{
    public static class FileIconHelper
    {
        // The icon of a file by its extension (".pdf", ".eml", ...), from the application's icon resources.
        public static Geometry? GetIconForExtension(string? extension)
        {
            // A null extension becomes "" and the match ignores case, so ".XLSX" gives
            // "TableRegular", while ".pdf" or "" falls through to "DocumentRegular".
            string key = (extension ?? string.Empty).ToLowerInvariant() switch
            {
                ".eml" or ".emlx" or ".msg" or ".mhtml" or ".mht" or ".olm" or ".ost" or ".pst" or ".mbox" => "MailRegular",
                ".ics" or ".vcs" => "CalendarRegular",
                ".vcf" => "ContactsRegular",
                ".xls" or ".xlsx" or ".csv" or ".mdb" or ".sql" => "TableRegular",
                ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "FolderRegular",
                ".htm" or ".html" or ".url" => "GlobeRegular",
                ".mp3" or ".wav" or ".mp4" or ".avi" or ".mov" => "PlayRegular",
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" => "EyeShowRegular",
                ".exe" or ".msi" or ".cs" or ".dll" => "SettingsRegular",
                _ => "DocumentRegular"
            };

            // No current application, a missing key or a resource that is not a Geometry all give
            // null.
            if (Application.Current?.TryFindResource(key, out var icon) == true)
                return icon as Geometry;

            return null;
        }
    }
}
