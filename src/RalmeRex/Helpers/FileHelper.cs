/*
 * Opens links and attachments with the system's default handlers. It tries the launcher of
 * App.TopLevel first and falls back to a shell-executed process when there is no TopLevel or the
 * launcher reports failure.
 */
using Aspose.Email.Mapi;
using Avalonia.Platform.Storage;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    public static class FileHelper
    {
        // Opens a web page or a mailto: address with the system's handler.
        public static async Task OpenUrl(string url)
        {
            // new Uri throws on a malformed string before either launcher is tried.
            if (App.TopLevel != null && await App.TopLevel.Launcher.LaunchUriAsync(new Uri(url)))
                return;

            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        // Writes the attachment to a temporary folder and opens it with the system's handler.
        public static async Task<string> SaveAndOpenAttachment(MapiAttachment attachment)
        {
            // A fresh GUID folder on each call keeps attachments with the same name from
            // overwriting each other.
            string folder = Path.Combine(Path.GetTempPath(), "NordeLix OLM to Office 365 Migration Tool", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            string name = string.IsNullOrWhiteSpace(attachment.LongFileName) ? "attachment" : attachment.LongFileName;
            // Splitting on invalid file-name characters and joining with "_" replaces each one,
            // e.g. "a/b.txt" becomes "a_b.txt".
            string path = Path.Combine(folder, string.Join("_", name.Split(Path.GetInvalidFileNameChars())));

            // The stream is closed before the launch, so the opening application reads the
            // complete file.
            await using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                attachment.Save(stream);
            }

            if (App.TopLevel == null || !await App.TopLevel.Launcher.LaunchFileInfoAsync(new FileInfo(path)))
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });

            return path;
        }
    }
}
