/*
 * Reads an OLM mailbox archive through Aspose.Email and shapes it for the UI: a TreeNode hierarchy
 * of folders, calendar items grouped by day, and attachments and messages looked up by entry id.
 * Two presentation helpers lay out overlapping appointments and restyle HTML bodies with dark
 * colours. Each method that opens the archive does so itself by path, read-only with shared
 * reading. It parses the file on a pool thread with OlmStorage.FromStream and disposes the storage
 * before the stream on the way out. The only state shared between methods is TFolders, which both
 * tree builders read to skip folders.
 */
using Tasks = System.Threading.Tasks;
using Collections = System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Aspose.Email.Storage.Olm;
using Aspose.Email.Mapi;
using System.Text.RegularExpressions;
using RalmeRex.Models;
using System;

namespace RalmeRex.Helpers
{
    public static class OLMHelper
    {
        /// <summary>
        /// Folder names left out of the tree at every depth, compared without regard to case.
        /// </summary>
        private static Collections.List<string> TFolders = new Collections.List<string>() {
            "Local Failures", "Quick Step Settings", "RSS Feeds", "Sync Issues", "Yammer Root", "Conflicts",
            "Server Failures", "Clutter", "Conversation Action Settings", "Files", "PersonMetadata"
        };

        /// <summary>
        /// Only the Name of each element of folders is used. Every name is looked up again in a
        /// freshly opened storage, so the tree reflects the file at PSTFilePath.
        /// </summary>
        public static async Tasks::Task<TreeNode> PopulateTreeAsync(string PSTFilePath, Collections::IEnumerable<OlmFolder> folders)
        {
            TreeNode RootNode = new TreeNode(Path.GetFileNameWithoutExtension(PSTFilePath), PSTFilePath, "", 0, "PersonMailRegular", true, false, "");

            RootNode.File = PSTFilePath;

            // The storage is read from this stream, so the stream must stay open until OLM is
            // disposed. The using var below is released first, at the end of this block.
            using (FileStream stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Task.Run moves parsing of the whole archive off the calling thread.
                using var OLM = await Tasks::Task.Run(() => OlmStorage.FromStream(stream));
              
                foreach (var folder in folders)
                {

                    if (TFolders.Any(f => f.Equals(folder.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // If no top-level folder has this name, the lookup can return null. The catch
                    // in CreateDirectoryNodeAsync then turns that into an empty default TreeNode,
                    // which is still added.
                    var _folder = OLM.GetFolder(folder.Name, true);
                    RootNode.Nodes.Add(await CreateDirectoryNodeAsync(_folder, PSTFilePath));
                }
            }
            return RootNode;
        }

        /// <summary>
        /// Builds a node for one folder and recurses depth-first into its subfolders in their
        /// enumeration order. pstFilePath is copied onto every node.
        /// </summary>
        public static async Tasks::Task<TreeNode> CreateDirectoryNodeAsync(OlmFolder folderInfo, string pstFilePath)
        {
            // Starts as an empty node so that the catch below still returns something. An
            // exception thrown while adding subfolders returns the node built at the assignment
            // below, with only the children added so far.
            TreeNode? directoryNode = new TreeNode();
            try
            {
                // Strips the local-only suffix so that "Inbox (This computer only)" becomes
                // "Inbox" for both the label and the icon lookup.
                var displayName = folderInfo.Name.Replace(" (This computer only)", "");

                // Exact, case-sensitive matches only. For example, "inbox" or "Archive" falls
                // through to FolderRegular.
                string iconName = displayName switch
                {
                    "Inbox" => "MailInboxRegular",
                    "Sent" => "SendRegular",
                    "Sent Items" => "SendRegular",
                    "Outbox" => "MailOutboxRegular",
                    "Drafts" => "DraftsRegular",
                    "Deleted Items" => "DeleteRegular",
                    "Junk E-mail" => "FolderJunkRegular",
                    "Address Book" => "ContactsRegular",
                    "Contacts" => "ContactsRegular",
                    "Calendar" => "CalendarRegular",
                    "Tasks" => "TaskListRegular",
                    "Notes" => "NoteRegular",
                    "Journal" => "NotebookRegular",
                    _ => "FolderRegular" // Default icon
                };


                // Trailing backslashes are trimmed from the stored path, so "Inbox\Projects\"
                // becomes "Inbox\Projects".
                directoryNode = new TreeNode(displayName, pstFilePath, folderInfo.Path.TrimEnd('\\'), folderInfo.MessageCount, iconName, true, true, "");

                if (folderInfo.SubFolders != null && folderInfo.SubFolders.Any())
                {
                    foreach (var folder in folderInfo.SubFolders)
                    {
                        if (TFolders.Any(f => f.Equals(folder.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        // Each child is awaited in turn, which keeps children in the same order as
                        // SubFolders.
                        directoryNode.Nodes.Add(await CreateDirectoryNodeAsync(folder, pstFilePath)); // Recursively add subfolders
                    }

                }
            }
            catch (System.Exception e)
            {
            }
            return directoryNode;
        }

        /// <summary>
        /// Sets Width and XOffset on the AppointmentInfo objects themselves. These are the same
        /// instances held by the input collection, so the caller's items change too. Nothing runs
        /// asynchronously; the result is wrapped with Task.FromResult.
        /// </summary>
        public static Tasks::Task<ObservableCollection<AppointmentInfo>> AdjustOverlappingAppointments(ObservableCollection<AppointmentInfo> Appointments)
        {
            // OrderBy with no key selector uses AppointmentInfo's own default comparer. The sweep
            // below compares each item only with its neighbour in this order.
            var sortedAppointments = Appointments.OrderBy(a => a).ToList();
            int n = sortedAppointments.Count;

            // startIndex is the last item of the current chain, and i is the item being tested
            // against it.
            int startIndex = 0;
            int i = 1;

            while (i < n)
            {
                // Touching intervals do not overlap: an end equal to the next start counts as
                // separate. A lone item only gets Width 1.0; its XOffset is left as it was.
                if (sortedAppointments[startIndex].EndDate <= sortedAppointments[i].StartDate)
                {
                    sortedAppointments[startIndex].Width = 1.0;
                    startIndex = i;
                    i++;
                    continue;
                }

                var overlapStart = startIndex;
                // Extends a chain while each item overlaps the next one. Items linked only through
                // a middle item land in the same group.
                while (i < n && sortedAppointments[startIndex].EndDate > sortedAppointments[i].StartDate)
                {
                    startIndex = i;
                    i++;
                }

                // The inner loop has always advanced i past overlapStart, so every chain here has
                // at least two items.
                if (i > overlapStart)
                {
                    // Example: A 9–10, B 9.5–11, C 10.5–12, D 13–14. A, B and C chain through B,
                    // giving overlapCount 3, width 1/3 and offsets 0, 1/3 and 2/3. A and C share a
                    // group even though they do not overlap each other.
                    var overlapCount = i - overlapStart;
                    var width = 1.0 / overlapCount;
                    var xOffset = 0.0;

                    for (int j = overlapStart; j < i; j++)
                    {
                        sortedAppointments[j].Width = width;
                        sortedAppointments[j].XOffset = xOffset;
                        xOffset += width; // Next event slightly to the right
                    }
                }

                // The item that broke the chain becomes the new start, and the next pass compares
                // it with its successor.
                startIndex = i;
                i++;
            }

            // The last item is reached here only when it follows a group and no next item was left
            // to compare it with. In the example, D gets Width 1.0 here. With one item, startIndex
            // 0 equals n - 1. With none, the Count check skips this.
            if (sortedAppointments.Count > 0 && startIndex == n - 1)
                sortedAppointments[n - 1].Width = 1.0;

            return Tasks::Task.FromResult(new ObservableCollection<AppointmentInfo>(sortedAppointments));
        }

        /// <summary>
        /// Strict comparisons, so 9–10 and 10–11 do not overlap. This matches the &lt;= test in
        /// AdjustOverlappingAppointments.
        /// </summary>
        public static bool IsOverlapping(AppointmentInfo a1, AppointmentInfo a2)
        {
            return a1.StartDate < a2.EndDate && a1.EndDate > a2.StartDate;
        }



        /// <summary>
        /// Groups every item in the top-level Calendar folder by its start day. An archive without
        /// that folder gives an empty dictionary.
        /// </summary>
        public static async Tasks::Task<Collections::Dictionary<string, Collections::List<MapiCalendar>>> FetchCalendarItemsForDateAsync(string pstFilePath, string entryIdString)
        {
            var calendarItems = new Collections::Dictionary<string, Collections::List<MapiCalendar>>();
            using (FileStream stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using var OLM = await Tasks::Task.Run(() => OlmStorage.FromStream(stream));
                var CalendarFolder = OLM.GetFolder("Calendar", true);
                if (CalendarFolder != null)
                {
                    foreach (var item in CalendarFolder.EnumerateMapiMessages())
                    {

                        // Each item is cast to MapiCalendar with no check. An item of another kind
                        // throws InvalidCastException, and nothing here catches it.
                        var calendar = (MapiCalendar)item.ToMapiMessageItem();
                        // Custom format: day without a leading zero, two-digit month, two-digit
                        // year, separated by hyphens. Items that start on the same calendar day
                        // share one list, in enumeration order.
                        string dateKey = calendar.StartDate.ToString("d-MM-yy");

                        if (!calendarItems.ContainsKey(dateKey))
                        {
                            calendarItems[dateKey] = new Collections::List<MapiCalendar>();
                        }
                        calendarItems[dateKey].Add(calendar);
                    }
                }
            }
            return calendarItems;
        }

        /// <summary>
        /// Restyles an HTML mail body so that backgrounds, text and borders use the given colours,
        /// marked !important. It works through ordered regex passes over the raw markup.
        /// </summary>
        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor, string borderColor)
        {
            // This check runs before the colour check, so empty HTML never throws. It returns a
            // bare page that carries only the background colour.
            if (string.IsNullOrEmpty(html))
                return $"<html><body style=\"background-color: {backgroundColor};\"></body></html>";

            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor) || string.IsNullOrEmpty(borderColor))
                throw new ArgumentException("Background, foreground, and border colors cannot be null or empty.");

            bool hasHtml = Regex.IsMatch(html, @"(?i)<html[^>]*>", RegexOptions.Compiled);
            bool hasBody = Regex.IsMatch(html, @"(?i)<body[^>]*>", RegexOptions.Compiled);
            // If either tag is missing, the whole input is wrapped. That lets the html and body
            // passes below always find a tag.
            if (!hasHtml || !hasBody)
            {
                html = $@"<html><body>{html}</body></html>";
            }

            // The lazy prefix stops at the first background declaration in each style attribute.
            // Its value, an optional !important and one semicolon are replaced.
            html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)background(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1background-color:{backgroundColor}!important;", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)color:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1color:{foregroundColor}!important;", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)border(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1border-color:{borderColor}!important;", RegexOptions.Compiled);

            // Legacy bgcolor and color attributes are swapped for a style attribute carrying the
            // matching colour.
            html = Regex.Replace(html, @"(?i)(<[^>]+)(bgcolor=[""'][^""']*[""'])", $"$1style=\"background-color:{backgroundColor}!important;\"", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<[^>]+)(color=[""'][^""']*[""'])", $"$1style=\"color:{foregroundColor}!important;\"", RegexOptions.Compiled);

            // Rewrites every quoted style attribute declaration by declaration. Substring(7,
            // Length - 8) drops the 7 characters of the prefix and the closing quote, so
            // style="color:red;margin:0" yields "color:red;margin:0".
            html = Regex.Replace(html, @"(?i)(<[^>]+)(style=[""'][^""']*[""'])", m =>
            {
                string tag = m.Groups[1].Value;
                string styleParam = m.Groups[2].Value;
                var styles = styleParam.Substring(7, styleParam.Length - 8).Split(';');
                var newStyles = new Collections::List<string>();

                foreach (var style in styles)
                {
                    var keyValue = style.Split(':');
                    // Only declarations with exactly one colon are mapped. A value that itself
                    // contains a colon, or an empty piece after a trailing semicolon, is kept
                    // unchanged.
                    if (keyValue.Length == 2)
                    {
                        var key = keyValue[0].Trim().ToLower();
                        var value = keyValue[1].Trim();
                        if (key == "background-color" || key == "background")
                            newStyles.Add($"background-color:{backgroundColor}!important");
                        else if (key == "color")
                            newStyles.Add($"color:{foregroundColor}!important");
                        else if (key == "border-color" || key == "border")
                            newStyles.Add($"border-color:{borderColor}!important");
                        else
                            newStyles.Add(style);
                    }
                    else
                    {
                        newStyles.Add(style);
                    }
                }
                // The attribute is rebuilt with double quotes whatever quote the input used.
                return $"{tag}style=\"{string.Join(";", newStyles)}\"";
            }, RegexOptions.Compiled);

            // Inserts a stylesheet right after each head tag. Documents without a head element get
            // none. Doubled braces produce literal CSS braces in the interpolated string.
            html = Regex.Replace(html, @"(?i)<head[^>]*>", m =>
                $"{m.Value}<style>body, table, td, tr, div {{ background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important; }} p, span, a, h1, h2, h3, h4, h5, h6 {{ color: {foregroundColor} !important; background-color: transparent !important; }}</style>", RegexOptions.Compiled);

            // [^>]* runs up to the closing bracket, so the style attribute is added as the last
            // attribute of the html tag.
            html = Regex.Replace(html, @"(?i)(<html[^>]*)", $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<body[^>]*)", $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"", RegexOptions.Compiled);

            string inlineStyle = $"style=\"background-color:{backgroundColor}!important;color:{foregroundColor}!important;border-color:{borderColor}!important;\"";

            // Every table, td and tr opening tag gets the full inline style appended before its
            // closing bracket.
            html = Regex.Replace(html, @"(?i)(<table[^>]*)>", "$1 " + inlineStyle + ">", RegexOptions.Compiled);

            html = Regex.Replace(html, @"(?i)(<td[^>]*)>", "$1 " + inlineStyle + ">", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<tr[^>]*)>", "$1 " + inlineStyle + ">", RegexOptions.Compiled);

            // Headings get text and border colours only, so they keep the background of their
            // container.
            html = Regex.Replace(html, @"(?i)(<h[1-6][^>]*)>", $"$1 style=\"color:{foregroundColor}!important;border-color:{borderColor}!important;\">", RegexOptions.Compiled);

            return html;
        }

        /// <summary>
        /// Returns the given message's file attachments that are not embedded messages and are not
        /// inline content.
        /// </summary>
        public static async Tasks::Task<Collections::IEnumerable<MapiAttachment>> FetchAttachmentsAsync(string PSTFilePath, string entryId)
        {
            using (FileStream stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var attachmentList = new Collections::List<MapiAttachment>();
                // ExtractMapiMessage looks the message up by its entry id string in this storage.
                using var OLM = await Tasks::Task.Run(() => OlmStorage.FromStream(stream));
                MapiAttachmentCollection _attachments = OLM.ExtractMapiMessage(entryId).Attachments;
                if (_attachments.Count > 0)
                {
                    foreach (MapiAttachment attachment in _attachments)
                    {
                        try
                        {
                            // Attachments without a long file name are skipped.
                            if (attachment.LongFileName != "" && attachment.LongFileName != null)
                            {
                                // Contains, not EndsWith, so any name holding ".msg" anywhere is
                                // skipped.
                                if (attachment.LongFileName.Contains(".msg"))
                                {
                                    continue;
                                }
                                else if (attachment.Properties[KnownPropertyList.AttachContentId] == null)
                                {
                                    attachmentList.Add(attachment);
                                }
                            }

                        }
                        catch (System.Exception e)
                        {

                        }
                    }
                }
                return attachmentList;

            }
        }

        /// <summary>
        /// Opens the archive again on each call and returns the message extracted by entry id. An
        /// unknown id surfaces through ExtractMapiMessage, not here.
        /// </summary>
        public static async Tasks::Task<MapiMessage> FetchMessageAsync(string PSTFilePath, string entryId)
        {
            MapiMessage _message = null;
            using (FileStream stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using var OLM = await Tasks::Task.Run(() => OlmStorage.FromStream(stream));
                _message = OLM.ExtractMapiMessage(entryId);
            }
            return _message;
        }
    }
}
