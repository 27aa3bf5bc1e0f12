using Aspose.Email.Mapi;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex.Helpers
{
    // Members the GraphOfficeHelper partials call and no copy holds.
    public partial class GraphOfficeHelper
    {
        /// <summary>
        /// 4 MiB is 4,194,304 bytes. ProcessFolder sends larger messages one by one instead of
        /// through the channel.
        /// </summary>
        private const int MaxSingleRequestSizeBytes = 4 * 1024 * 1024;   // Graph single request limit

        private GraphServiceClient graphClient => _graphClient;
        private string targetMailbox => viewModel.TargetMailbox;

        // Selected messages come without a run's tracker: they keep their own history.
        private IncrementalHelper? _selectedTracker;
        /// <summary>
        /// Created on first use, then reused on every later access.
        /// </summary>
        private IncrementalHelper trackers => _selectedTracker ??= new IncrementalHelper();

        private sealed class LogHelper
        {
            public string FormatErrorMessage(Exception ex) => $"[ERROR] {ex.GetType().Name}: {ex.Message}";
        }
        private readonly LogHelper _logHelper = new();

        // The target mailbox's mail folders: a failed message keeps the id of the folder it was to go to.
        private sealed record GraphFolder(string Path, string Id);
        private List<GraphFolder>? _mailboxFolders;
        /// <summary>
        /// Loaded once, on first access, and never reloaded, so folders created afterwards are not
        /// in it.
        /// </summary>
        private List<GraphFolder> _folders => _mailboxFolders ??= LoadMailFolders(null);

        /// <summary>
        /// Walks the folder tree depth-first and blocks on each request. Each level reads one page
        /// of at most 999 folders.
        /// </summary>
        private List<GraphFolder> LoadMailFolders(string? parentId)
        {
            var folders = new List<GraphFolder>();
            var mailbox = _graphClient.Users[viewModel.TargetMailbox];
            var page = (parentId == null
                ? mailbox.MailFolders.GetAsync(c => c.QueryParameters.Top = 999)
                : mailbox.MailFolders[parentId].ChildFolders.GetAsync(c => c.QueryParameters.Top = 999)).GetAwaiter().GetResult();
            foreach (var folder in page?.Value ?? new List<MailFolder>())
            {
                // The "F:" prefix matches the tracker's failure folder info, which MigrateBatch
                // strips with [2..].
                folders.Add(new GraphFolder("F:" + folder.Id, folder.Id!)); // Path: as the tracker gives a failure's folder
                if (folder.ChildFolderCount > 0)
                    folders.AddRange(LoadMailFolders(folder.Id));
            }
            return folders;
        }

        private sealed class FolderBatch
        {
            public List<MapiMessage> LargeMessageItems { get; } = new();
        }
        private readonly Dictionary<string, FolderBatch> _folderDict = new();

        private static byte[] GetAttachmentBytes(MapiAttachment attachment) => attachment?.BinaryData ?? Array.Empty<byte>();

        private System.Threading.Tasks.Task<UploadSession?> CreateAttachmentUploadSession(string userEmail, string messageId, AttachmentItem attachmentItem)
        {
            return _graphClient.Users[userEmail].Messages[messageId].Attachments.CreateUploadSession
                .PostAsync(new CreateUploadSessionPostRequestBody { AttachmentItem = attachmentItem });
        }

        // Messages with their entry ids, for one target folder; without one (a retry), each goes to the folder its failure was recorded with.
        private async System.Threading.Tasks.Task<(int success, int failed)> MigrateBatch(List<(MapiMessage message, string entryId)> messages, string folderName, string targetFolderId, IncrementalHelper tracker, CancellationToken token)
        {
            // With no target folder, each failed entry id maps to its recorded folder id.
            // ToDictionary throws if an entry id is recorded twice.
            var failedFolders = string.IsNullOrEmpty(targetFolderId) ? tracker.EnumerateFailedEntries().ToDictionary(f => f.entryId, f => f.folderInfo[2..]) : null;
            // Messages without a recorded failure keep the empty target folder id. Every tuple
            // starts at retry count 0.
            var result = await MigrateBatch(messages.Select((m, i) => (m.message, EstimateMessageRequestSize(m.message), m.entryId, failedFolders?.GetValueOrDefault(m.entryId) ?? targetFolderId, folderName, i, 0)).ToList(), tracker, token);
            // Failure records are cleared only for messages the tracker now counts as migrated.
            foreach (var m in messages.Where(m => tracker.HasMigrated(m.entryId)))
                tracker.ClearFailedMessagesAfterSuccess(m.entryId);
            return result;
        }

        private System.Threading.Tasks.Task ProcessBatchAsync(List<(MapiMessage, int, string, string, string, int, int)> batch, CancellationToken token)
        {
            return MigrateBatch(batch, tracker, token);
        }

        private System.Threading.Tasks.Task ProcessBatchAsync(List<MapiMessage> messages, CancellationToken token)
        {
            // A message without an ItemEntryId goes with an empty entry id, folder name and target
            // folder id.
            return ProcessBatchAsync(messages.Select((m, i) => (m, EstimateMessageRequestSize(m), m.ItemEntryId ?? "", "", "", i, 0)).ToList(), token);
        }

        // Calendar, contact, task and note items go to the target mailbox through EWS (EwsUploader).
        private EWSOfficeHelper NewEwsHelper() => new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, _config, viewModel);

        /// <summary>
        /// Blocks the caller until the EWS upload finishes. The folder name is fixed here, not
        /// taken from the source.
        /// </summary>
        private (int success, int failed) CreateCalendarItemsInBatchUsingEws(List<(MapiMessage Mapi, string EntryId)> items, IncrementalHelper tracker, ExchangeService ewsService, CancellationToken token)
            => EwsUploader.UploadCalendarEventAsync(items, ewsService, viewModel, "Calendar", NewEwsHelper(), tracker, token).GetAwaiter().GetResult();

        private (int success, int failed) CreateContactItemsInBatchUsingEws(List<MapiMessage> items, ExchangeService ewsService, CancellationToken token)
            => EwsUploader.UploadContactAsync(items, ewsService, viewModel, "Contacts", NewEwsHelper(), token).GetAwaiter().GetResult();

        private (int success, int failed) CreateTaskItemsInBatchUsingEws(List<(MapiMessage Mapi, string EntryId)> items, IncrementalHelper tracker, ExchangeService ewsService, CancellationToken token)
            => EwsUploader.UploadTaskAsync(items, ewsService, viewModel, "Tasks", NewEwsHelper(), tracker, token).GetAwaiter().GetResult();

        private (int success, int failed) CreateNoteItemsInBatchUsingEws(List<(MapiMessage Mapi, string EntryId)> items, IncrementalHelper tracker, ExchangeService ewsService, CancellationToken token)
            => EwsUploader.UploadNoteAsync(items, ewsService, viewModel, "Notes", NewEwsHelper(), tracker, token).GetAwaiter().GetResult();
    }
}
