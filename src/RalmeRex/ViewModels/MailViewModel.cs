/*
 * Drives a mail browser over OLM archive files. Opening a file adds its folder tree, and for the
 * selected folder the messages are read from the archive in pages, optionally filtered, and
 * appended to FilteredMessages with date-group headers between them. FilterMessages is the reset
 * path: it bumps a version counter, waits for any running load, clears the lists and starts a
 * fresh LoadMoreCommand, which checks that version between items so a superseded load stops early.
 * The opened OlmStorage and its FileStream are cached by file path and shared by every load. Theme
 * changes recolor sender colors and reassign the selected body on the UI thread.
 */
namespace RalmeRex.ViewModels
{
    using Aspose.Email.Mapi;
    using Aspose.Email.Storage.Olm;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Data.Converters;
    using global::Avalonia.Threading;
    using global::RalmeRex.Helpers;
    using global::RalmeRex.Models;
    using global::RalmeRex.Services;
    using global::RalmeRex.Views;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    public partial class MailViewModel : ViewModelBase
    {
        readonly IOLMDataService _olmDataService;
        public readonly ISettingsService _settingsService;

        [ObservableProperty]
        bool isDemo;

        [ObservableProperty]
        bool isLoading;
        [ObservableProperty]
        public bool hasMessages;

        /// <summary>
        /// Counts archive messages already examined in the selected folder, matched or not, so the
        /// next LoadMoreCommand resumes where the last one stopped; FilterMessages resets it to 0.
        /// </summary>
        public int LoadIndex { get; set; }
        [ObservableProperty]
        bool isFoldersPaneOpen = true;

        [ObservableProperty]
        TreeNode selectedNode;

        [ObservableProperty]
        MessageInfo selectedMessage;

        [ObservableProperty]
        EmailColorMapper colorMapper = new();

        public ObservableCollection<MapiAttachment> Attachments { get; set; } = new ObservableCollection<MapiAttachment>();

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();

        [ObservableProperty]
        NativeWebView mailViewer;

        public ObservableCollection<MessageInfo> Messages { get; set; } = new ObservableCollection<MessageInfo>();
        public ObservableCollection<object> FilteredMessages { get; set; } = new ObservableCollection<object>();

        [ObservableProperty]
        string filterText = "";

        [ObservableProperty]
        bool filterRead;

        [ObservableProperty]
        bool filterUnread;

        [ObservableProperty]
        bool filterHasAttachments;

        [ObservableProperty]
        private bool isReadChecked;

        [ObservableProperty]
        private bool isUnreadChecked;

        [ObservableProperty]
        private bool isHasAttachmentsChecked;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SortTooltip))]
        bool isSortDescending = true;
        public string SortTooltip => IsSortDescending ? "Sorted: Newest first (click to sort oldest first)" : "Sorted: Oldest first (click to sort newest first)";
        /// <summary>
        /// The open archive, its stream and the file path it came from, kept so folders of the same
        /// file reuse one parsed storage.
        /// </summary>
        OlmStorage? _openOlm;
        FileStream? _olmStream;
        string? _openOlmKey;
        /// <summary>
        /// Label of the last header emitted, so a header is only inserted when the date group
        /// changes, including across page boundaries.
        /// </summary>
        private string _currentGroupLabel = "";
        /// <summary>
        /// Incremented by FilterMessages; a load captures it at start and stops adding results once
        /// it differs.
        /// </summary>
        int _loadVersion;
        /// <summary>
        /// Completed in LoadMoreCommand's finally block so FilterMessages can await the load that
        /// is running.
        /// </summary>
        TaskCompletionSource<bool>? _loadDone;

        public MailViewModel(IOLMDataService olmDataService, ISettingsService settingsService)
        {
            _olmDataService = olmDataService;
            _settingsService = settingsService;
            Avalonia.Application.Current.ActualThemeVariantChanged += OnThemeChanged;
            InitializeMailViewer();
        }

        public void InitializeMailViewer()
        {
            MailViewer = new NativeWebView();
            // The viewer's Source is computed by an application-resource converter from the whole
            // SelectedMessage, so replacing the selection re-renders the body.
            var bodyBinding = new Binding
            {
                Path = "SelectedMessage",
                Converter = Application.Current.FindResource("MailBodyThemeConverter") as IValueConverter
            };
            MailViewer.Bind(NativeWebView.SourceProperty, bodyBinding);
        }

        private void OnThemeChanged(object? sender, EventArgs e)
        {
            ColorMapper.CurrentTheme = Application.Current.ActualThemeVariant;
            // Colors and body are bound in the UI, so the updates are posted to the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var msg in Messages)
                    msg.RandomColor = ColorMapper.GetColorForEmail(msg.SenderEmail);

                if (SelectedMessage != null)
                    SelectedMessage.Body = SelectedMessage.Body;
            });
        }

        async Task<OlmStorage> GetOlmAsync()
        {
            // The cache is keyed on the file path alone; switching folders within the same file
            // returns the stored instance.
            var key = SelectedNode.File;
            if (_openOlmKey == key && _openOlm != null)
                return _openOlm;

            // The previous stream is disposed before the new file is opened, opened read-only with
            // shared read access.
            _olmStream?.Dispose();
            _olmStream = new FileStream(SelectedNode.File, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Parsing runs on the thread pool so opening a large archive does not block the UI.
            _openOlm = await Task.Run(() => OlmStorage.FromStream(_olmStream));
            _openOlmKey = key;

            return _openOlm;
        }

        [RelayCommand]
        public async Task ToggleSort()
        {
            IsSortDescending = !IsSortDescending;
            await FilterMessages();
        }

        [RelayCommand]
        public async Task SearchMessagesAsync(object sender)
        {
        }

        [RelayCommand]
        public async Task ClearFiltersCommand(object sender)
        {
            FilterText = "";
            FilterRead = false;
            FilterUnread = false;
            FilterHasAttachments = false;
            IsReadChecked = false;
            IsUnreadChecked = false;
            IsHasAttachmentsChecked = false;

            await LoadMoreCommand();
        }

        [RelayCommand]
        public async Task LoadMoreCommand()
        {
            // Guards against re-entry while a load is running and against nodes without an entry
            // id, such as ones that are not mail folders.
            if (IsLoading || SelectedNode == null || string.IsNullOrEmpty(SelectedNode.EntryIdString))
                return;

            IsLoading = true;
            _loadDone = new TaskCompletionSource<bool>();
            int version = _loadVersion;
            try
            {
                var OLM = await GetOlmAsync();
                var folder = OLM.GetFolder(SelectedNode.EntryIdString);
                if (folder == null)
                    return;

                int total = folder.MessageCount;
                // An empty list means a fresh start, so the label is cleared and the first message
                // gets its own header.
                if (FilteredMessages.Count == 0)
                    _currentGroupLabel = "";

                // With no filter set, FilterQuery is skipped and every extractable message is
                // accepted.
                bool hasFilter = IsReadChecked || IsHasAttachmentsChecked || IsUnreadChecked || !string.IsNullOrEmpty(FilterText);

                int count = 0;

                // Stops after 20 accepted messages, at the end of the folder, or when a newer
                // FilterMessages call bumps the version; archive reads happen in chunks of up to
                // 100.
                while (LoadIndex < total && count < 20 && version == _loadVersion)
                {
                    int remaining = total - LoadIndex;
                    int loadCount = Math.Min(100, remaining);
                    // Descending reads from the end of the folder. With total 250 and LoadIndex
                    // 20, loadCount is 100 and startIndex is 130, so indices 130 to 229 are read
                    // and reversed, starting at 229, the first one not yet seen.
                    int startIndex = IsSortDescending ? Math.Max(0, total - LoadIndex - loadCount) : LoadIndex;

                    var messageInfos = await Task.Run(() =>
                    {
                        var messages = folder.EnumerateMessages(startIndex, loadCount);
                        return IsSortDescending ? messages.Reverse().ToList() : messages.ToList();
                    });

                    var filteredMessages = new List<MessageInfo>();

                    foreach (var entityInfo in messageInfos)
                    {
                        // Breaking mid-chunk leaves LoadIndex at the next unexamined message,
                        // which the next call picks up.
                        if (count >= 20 || version != _loadVersion) break;

                        // A message that fails to extract or convert is skipped, and the finally
                        // still advances LoadIndex so it is not retried.
                        try
                        {
                            var message = OLM.ExtractMapiMessage(entityInfo);

                            if (!hasFilter || FilterQuery(message))
                            {
                                var msgInfo = await MessageInfo.FromMapiMessageAsync(message, entityInfo.EntryId, ColorMapper);
                                filteredMessages.Add(msgInfo);
                                count++;
                            }
                        }
                        catch (Exception) { }
                        finally { LoadIndex++; }
                    }

                    // Each chunk is appended on the UI thread at Background priority, and the
                    // version is checked again so results of a superseded load are discarded.
                    if (filteredMessages.Count > 0 && version == _loadVersion)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            AddMessagesWithGroupHeader(filteredMessages);
                        }, DispatcherPriority.Background);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // The completion source is captured, then IsLoading is cleared before it is
                // completed, so a waiter in FilterMessages resumes to find no load running and
                // leaves its wait loop.
                var done = _loadDone;
                IsLoading = false;
                done?.TrySetResult(true);
            }
        }

        private void AddMessagesWithGroupHeader(List<MessageInfo> messages)
        {
            foreach (var msg in messages)
            {
                // Labels are only compared with the previous message, so headers assume the
                // messages arrive in date order.
                string group = GetDateGroupLabel(msg.DateTime);
                if (group != _currentGroupLabel)
                {
                    _currentGroupLabel = group;
                    FilteredMessages.Add(new GroupHeaderItem(group));
                }
                FilteredMessages.Add(msg);
            }
        }

        /// <summary>
        /// Days are counted between calendar dates: 0 gives Today, 1 Yesterday, up to 7 Last Week,
        /// otherwise the same month gives This Month, within one month back Last Month, else month
        /// name and year. A future date gives a negative count and lands in Last Week.
        /// </summary>
        private static string GetDateGroupLabel(DateTime dt)
        {
            var today = DateTime.Today;
            int daysAgo = (today - dt.Date).Days;

            if (daysAgo == 0) return "Today";
            if (daysAgo == 1) return "Yesterday";
            if (daysAgo <= 7) return "Last Week";
            if (dt.Month == today.Month && dt.Year == today.Year) return "This Month";
            if (dt >= today.AddMonths(-1).Date) return "Last Month";
            return dt.ToString("MMMM yyyy");
        }
        [RelayCommand]
        public async Task RemoveCommand(TreeNode rootNode)
        {
            if (rootNode != null)
               Nodes.Remove(rootNode);
        }

        public async Task PopulateTree(string OlmFilePath)
        {
            var folders = await _olmDataService.GetEmailFoldersAsync(OlmFilePath);
            var rootNode = await OLMHelper.PopulateTreeAsync(OlmFilePath, folders);
            Nodes.Add(rootNode);
            // Selects the Inbox if a child has that name in any casing, otherwise the first child
            // folder.
            if (rootNode.Nodes.Count > 0)
                SelectedNode = rootNode.Nodes.FirstOrDefault(n => n.Name.Equals("Inbox", StringComparison.OrdinalIgnoreCase)) ?? rootNode.Nodes[0];
        }

        [RelayCommand]
        public async Task FilterMessages()
        {
            // Each call claims a new version, which also tells a running load to stop.
            int version = ++_loadVersion;
            // Loops rather than awaiting once, because another load may have started by the time
            // the awaited one completes.
            while (IsLoading && _loadDone != null)
                await _loadDone.Task;
            // A newer call arrived during the wait, so this one yields to it.
            if (version != _loadVersion)
                return;
            LoadIndex = 0;
            _currentGroupLabel = "";
            Messages.Clear();
            FilteredMessages.Clear();
            await LoadMoreCommand();
            // HasMessages reflects only the first page that was loaded.
            HasMessages = FilteredMessages.Count > 0;
            if (HasMessages)
                SelectedMessage = FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
        }

        partial void OnFilterTextChanged(string value)
        {
            // Fire-and-forget: each text change restarts the load, and the version counter
            // discards any earlier unfinished one.
            _ = FilterMessages();
        }

        /// <summary>
        /// The read and unread boxes are kept mutually exclusive; checking one clears the other.
        /// </summary>
        partial void OnIsReadCheckedChanged(bool value)
        {
            if (value && IsUnreadChecked)
                IsUnreadChecked = false;
        }

        partial void OnIsUnreadCheckedChanged(bool value)
        {
            if (value && IsReadChecked)
                IsReadChecked = false;
        }

        private bool FilterQuery(MapiMessage message)
        {
            // The text matches case-insensitively against sender name, sender address, To,
            // Subject, Cc and Bcc; null fields never match.
            bool matchesFilterText = !string.IsNullOrEmpty(FilterText) &&
                (message.SenderName?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true ||
                 message.SenderEmailAddress?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true ||
                 message.DisplayTo?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true ||
                 message.Subject?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true ||
                 message.DisplayCc?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true ||
                 message.DisplayBcc?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true);

            if (!string.IsNullOrEmpty(FilterText) && !matchesFilterText)
                return false;

            var messageItemBase = message as MapiMessageItemBase;
            // Only attachments without a content id count, so parts carrying one, as inline images
            // referenced from an HTML body do, do not satisfy the filter.
            bool matchesAttachments = !IsHasAttachmentsChecked || messageItemBase?.Attachments.Any(a =>
            {
                return a.Properties[KnownPropertyList.AttachContentId] == null;
            }) == true;

            if (IsHasAttachmentsChecked && !matchesAttachments)
                return false;

            if (IsReadChecked || IsUnreadChecked)
            {
                // Read state comes from the MAPI MSGFLAG_READ flag on the message.
                bool isRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);
                bool matchesReadStatus = (IsReadChecked && isRead) || (IsUnreadChecked && !isRead);

                if (!matchesReadStatus)
                    return false;
            }

            return true;
        }

        public void Dispose()
        {
            // Detaches the theme handler added in the constructor, which would otherwise keep this
            // view model reachable from the application.
            Avalonia.Application.Current.ActualThemeVariantChanged -= OnThemeChanged;
        }
    }
}
