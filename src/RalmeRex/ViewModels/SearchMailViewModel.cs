/*
 * Searches OLM mailbox files for messages that match user-entered criteria and collects the
 * matches for display. SearchCommand opens the file behind each top-level node and walks its
 * folder tree through ProcessNodeAsync. ProcessNodeAsync reads every message in checked folders,
 * applies the date range itself and hands the remaining criteria to FilterQuery. Progress text and
 * matches are posted to the UI thread at background priority. StopCommand cancels the token of the
 * latest search, and ClearFilterCommand resets the criteria and results.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Helpers;
using RalmeRex.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.ViewModels
{
    public partial class SearchMailViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the source for the most recently started search; it is null until the first
        /// search, which StopCommand allows for.
        /// </summary>
        CancellationTokenSource cts;
        public ObservableCollection<MapiMessage> Messages { get; set; } = new ObservableCollection<MapiMessage>();
        /// <summary>
        /// Search results; cleared when a search starts and by ClearFilterCommand, and filled only
        /// through the UI dispatcher during a search.
        /// </summary>
        public ObservableCollection<SearchMessageInfo> FilteredMessages { get; set; } = new ObservableCollection<SearchMessageInfo>();


        [ObservableProperty]
        public bool isLoading = false;

        [ObservableProperty]
        public bool isChecked = false;

        [ObservableProperty]
        public bool isAllChecked = true;

        [ObservableProperty]
        public bool isReadChecked = false;

        [ObservableProperty]
        public bool isUnreadChecked = false;

        [ObservableProperty]
        public bool isHasAttachmentChecked = false;

        [ObservableProperty]
        public string from;

        [ObservableProperty]
        public string to;

        [ObservableProperty]
        public string subject;

        [ObservableProperty]
        public string hasWords;

        [ObservableProperty]
        public bool hasAttachment = false;

        /// <summary>
        /// Changing this runs OnSelectAllChanged, which copies the value onto every current result.
        /// </summary>
        [ObservableProperty]
        private bool selectAll;

        [ObservableProperty]
        private bool isCountVisible = false;

        /// <summary>
        /// Shows per-folder progress while searching and the final match count afterwards.
        /// </summary>
        [ObservableProperty]
        private string itemsCount = "";

        /// <summary>
        /// The date filter applies only when both StartDate and EndDate are set; with just one of
        /// them set, no date filtering happens.
        /// </summary>
        [ObservableProperty]
        public DateTimeOffset? startDate;

        [ObservableProperty]
        public DateTimeOffset? endDate;

        public SearchMailViewModel(ObservableCollection<TreeNode> nodes)
        {
            // Keeps the caller's collection reference, so check-box changes made elsewhere are
            // seen when a search runs.
            Nodes = nodes;
        }

        public ObservableCollection<TreeNode> Nodes { get; }

        [RelayCommand]
        public async Task SearchCommand()
        {
            try
            {
                // A new source for each run, so StopCommand cancels only the search currently in
                // progress.
                cts = new CancellationTokenSource();
                IsLoading = true;
                IsCountVisible = true;
                // Reset before the clear so that, if it was true, OnSelectAllChanged still runs
                // over the old results.
                SelectAll = false;
                FilteredMessages.Clear();
                foreach (var item in Nodes)
                {
                    // Each top-level node names one file; the stream and storage are disposed at
                    // the end of each iteration, so only one file is open at a time.
                    using var stream = new FileStream(item.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var OLM = new OlmStorage(stream);
                    // The top-level node stands for the file itself, so the walk starts at its
                    // children.
                    foreach (var node in item.Nodes)
                    {
                        await ProcessNodeAsync(OLM, node, cts.Token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs after completion, after Stop and on any other exception; after Stop the
                // count covers the partial results.
                IsLoading = false;
                ItemsCount = $"{FilteredMessages.Count} Messages Found.";
            }
        }

        /// <summary>
        /// Depth-first walk: a node's own messages are scanned only if it is checked, but its
        /// children are always visited, so a checked subfolder under an unchecked parent is still
        /// searched.
        /// </summary>
        private async Task ProcessNodeAsync(OlmStorage OLM,TreeNode node, CancellationToken token)
        {
            if(node.IsChecked)
            {
                try
                {
                    // Looks the folder up by entry id; a null result skips the messages but not
                    // the children.
                    var olmFolder = OLM.GetFolder(node.EntryIdString);

                    if (olmFolder != null)
                    {
                        // The progress counter is read before it is incremented, so a folder of 5
                        // messages shows 0/5 through 4/5.
                        int count = 0;
                        foreach (var msgInfo in olmFolder.EnumerateMessages())
                        {
                            // Checked before each message is extracted, so a Stop request takes
                            // effect within one message.
                            token.ThrowIfCancellationRequested();
                            var msg = OLM.ExtractMapiMessage(msgInfo);

                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                ItemsCount = $" Searching in {node.Name} {count++}/{node.Count}";
                            }, Avalonia.Threading.DispatcherPriority.Background);

                            bool isDateFilter = StartDate.HasValue && EndDate.HasValue;
                            // Falls back to the submit time when no delivery time is set.
                            DateTime emailDate = msg.DeliveryTime != DateTime.MinValue
                                ? msg.DeliveryTime
                                : msg.ClientSubmitTime;

                            // Compares calendar days inclusively, so a start and end on the same
                            // day keep that day's messages at any hour.
                            if ((!isDateFilter || (emailDate.Date >= StartDate.Value.Date && emailDate.Date <= EndDate.Value.Date)))
                            {
                                if (FilterQuery(msg))
                                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        FilteredMessages.Add(new SearchMessageInfo(msg));
                                    }, Avalonia.Threading.DispatcherPriority.Background);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation reaches SearchCommand instead of being swallowed by
                    // the general catch below.
                    throw;
                }
                catch (Exception)
                {
                    // Skip inaccessible nodes
                }
            }
            // Reached even when this folder was unchecked or failed.
            foreach (var child in node.Nodes)
            {
                await ProcessNodeAsync(OLM,child, token);
            }
        }

        [RelayCommand]
        public void ClearFilterCommand()
        {
            From = string.Empty;
            To = string.Empty;
            Subject = string.Empty;
            HasWords = string.Empty;
            StartDate = null;
            EndDate = null;
            // Clearing the criteria also drops the current results.
            FilteredMessages.Clear();
            IsHasAttachmentChecked = false;
            IsAllChecked = true;
            IsReadChecked = false;
            IsUnreadChecked = false;
            SelectAll = false;
            IsCountVisible = false;
        }

        [RelayCommand]
        public void StopCommand()
        {
            // Cancellation is only requested here; the search stops at its next token check.
            cts?.Cancel();
        }
        public bool IsNodeChecked(TreeNode node)
        {
            // True if the node or any descendant is checked; Any stops at the first match.
            return node.IsChecked || node.Nodes.Any(IsNodeChecked);
        }
        public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
        {
            // The same check over a collection; an empty collection gives false.
            return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
        }
        partial void OnSelectAllChanged(bool value)
        {
            // Affects only items already present; results added later keep their own check state.
            foreach (var item in FilteredMessages)
            {
                item.IsChecked = value;
            }
        }
        /// <summary>
        /// Criteria are combined with AND and tested in order, and the first one that fails returns
        /// false; a blank criterion is skipped.
        /// </summary>
        public bool FilterQuery(MapiMessage message)
        {
            if (message == null)
                return false;
            if (IsHasAttachmentChecked)
            {
                // Keeps the message only if at least one attachment has no content-id property, so
                // a message with no attachments fails here.
                if (!message.Attachments.Any(a => a.Properties[Aspose.Email.Mapi.KnownPropertyList.AttachContentId] == null))
                    return false;
            }

            // Flags&1 == 1 typically indicates read message
            bool isRead = ((long)message.Flags & 1) == 1;
            // If both Read and Unread are checked, every message fails one of these two tests.
            if (IsReadChecked && !isRead)
                return false;
            if (IsUnreadChecked && isRead)
                return false;

            // Apply Subject filter
            if (!string.IsNullOrWhiteSpace(Subject))
            {
                // Check if the subject contains the filter string (case-insensitive)
                if (string.IsNullOrEmpty(message.Subject) ||
                    !message.Subject.Contains(Subject, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Apply From filter
            var fromRawString = !string.IsNullOrEmpty(From)
                ? From.Trim(';', ' ').Split(';', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();

            // Terms are split on semicolons and any one match is enough; for example "sales;
            // billing" matches a sender containing either word.
            if (fromRawString.Any())
            {
                // Retrieve sender name and email name
                var from = message.SentRepresentingName + " <" + message.SentRepresentingEmailAddress + ">";

                // Check if either the sender name or email name contains the filter string (case-insensitive)
                if (!fromRawString.Any(addr => from.Contains(addr.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

            }

            // Apply To filter
            var toRawString = !string.IsNullOrEmpty(To)
                ? To.Trim(';', ' ').Split(';', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();

            // Recipients are joined as "Name <email>" entries, so a term can match a name, an
            // address or a fragment of either.
            if (toRawString.Any())
            {
                // Consolidate all recipients into one display string, e.g. "Name <email>; ..."
                var displayTo = (message.Recipients != null && message.Recipients.Count > 0)
                    ? string.Join(";", message.Recipients.Select(r => r.DisplayName + " <" + r.EmailAddress + ">"))
                    : string.Empty;

                // Check if any recipient name or email name contains the filter (case-insensitive)
                if (!toRawString.Any(addr => displayTo.Contains(addr.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            // HasWords: if the search term (comma-delimited) is found in From name/email, To name/email, message body, or subject
            var hasWordsRawString = !string.IsNullOrEmpty(HasWords)
                ? HasWords.Trim(',', ' ', ';').Split(',', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();

            // Terms are split on commas only; for example "invoice, report" gives two terms, and a
            // message passes if either term appears in the sender, recipients, body or subject.
            if (hasWordsRawString.Any())
            {
                // "From": compile name and email together
                var from = message.SentRepresentingName + " <" + message.SentRepresentingEmailAddress + ">";

                // "To": compile recipients similarly
                var to = (message.Recipients != null && message.Recipients.Count > 0)
                    ? string.Join(";", message.Recipients.Select(r => r.DisplayName + " <" + r.EmailAddress + ">"))
                    : string.Empty;

                // Compose the body and subject once
                var body = message.Body ?? string.Empty;
                // Null body and subject become empty strings so that Contains can be called on
                // them.
                var subject = message.Subject ?? string.Empty;

                // Check if the specified word is found in any of these fields
                if (!hasWordsRawString.Any(word =>
                       from.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase) ||
                       to.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase) ||
                       body.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase) ||
                       subject.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            // Reached when every criterion that was set has passed.
            return true;
        }
    }
}
