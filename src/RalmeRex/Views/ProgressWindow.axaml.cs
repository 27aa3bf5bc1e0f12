/*
 * Runs a mailbox migration as soon as this progress window opens, and records the outcome in
 * Result and Error for the caller. Unless the app is in demo mode, a remote mailbox-limit check
 * runs first. The window then takes one of two paths: if messages were selected it uploads just
 * those, otherwise it migrates the file behind each checked tree node. The Primary option goes
 * through Graph, while Archive and Group go through EWS. The cancellation token source and the
 * incremental tracker are shared by the export paths and the abort handlers, and every log append
 * is serialized on one static lock.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using System.Text;
using TreeksLicensingLibrary2;
using RalmeRex.Helpers.Enums;
using DialogResult = RalmeRex.Helpers.Enums.DialogResult;
using Task = System.Threading.Tasks.Task;

namespace RalmeRex;

public partial class ProgressWindow : Window
{
    /// <summary>
    /// Created only in the constructor and never replaced, so one window instance can run one
    /// migration. Either abort handler cancels it, and its token reaches every export path.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Holds the tracker for the node being migrated. ExportToOffice365 creates it per node, and
    /// DisposeTrackerSafely releases it, including when an abort handler calls it while a migration
    /// is still running.
    /// </summary>
    private IncrementalHelper _tracker;
    /// <summary>
    /// Static, so it is shared by all instances. Each log append runs under it, so lines written
    /// from the UI thread and from the Task.Run worker in the EWS path don't interleave.
    /// </summary>
    private static readonly object LogFileLock = new object();

    /// <summary>
    /// Read by the caller after the window closes. It is Ok on success, Error on cancellation or
    /// failure, and None when the mailbox-limit check stops the run.
    /// </summary>
    public DialogResult Result { get; set; }
    /// <summary>
    /// Text of the failure shown to the caller. It is set by the limit check, by exceptions, and by
    /// cancellation in the full-migration path.
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// Owner for the message boxes; the as cast yields null when the top level is not a Window.
    /// </summary>
    private Window HostWindow => TopLevel.GetTopLevel(this) as Window;

    public ProgressWindow()
    {
        InitializeComponent();
        cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Supplies the machine identifier that CheckMailboxLimitAsync sends with each request.
    /// </summary>
    private HardwareID hwid = new();

    /// <summary>
    /// Aborts only after the user confirms. The running export method then catches the resulting
    /// OperationCanceledException and closes the window itself.
    /// </summary>
    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        var result = await MessageBox.ShowAsync(HostWindow, "Are you sure you want to abort the migration?", "Message", true, "Yes");

        if (result == MessageBox.MessageBoxResult.Ok)
        {
            // The monitor is stopped and the token cancelled first, so pending awaits start
            // throwing. After that the tracker is dropped and the view model shows the aborting
            // state.
            ConnectivityHelper.Stop();
            cts.Cancel();

            DisposeTrackerSafely();


            if (DataContext is ExportProgressViewModel vm)
            {
                vm.ExportCompleted = "Aborting...";
                vm.IsCancelled = true;
            }
        }
    }
    /// <summary>
    /// Starts a window move drag from a pointer press on the Border, so the window can be moved
    /// from that area.
    /// </summary>
    private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    /// <summary>
    /// Entry point for the whole migration. It does nothing unless DataContext is an
    /// ExportProgressViewModel.
    /// </summary>
    private async void Window_Opened(object sender, EventArgs e)
    {
        if (DataContext is ExportProgressViewModel viewModel)
        {
            // Progress is reset to 0 of 100 before any path runs. The selected-messages path later
            // resets the maximum to the message count.
            viewModel.ProgressValue = 0;
            viewModel.ProgressMaximum = 100;
            viewModel.CurrentFolderName = "Starting migration ...";
            // Started here and stopped on the limit exit and after the export returns.
            ConnectivityHelper.Start(viewModel);

            // Demo mode skips the licensing request entirely.
            if (!App.IsDemo)
            {
                // A failed request returns "error|" plus the exception text instead of throwing.
                // That result stops the run only if the text itself contains "mailbox limit.".
                var isvalidated = await CheckMailboxLimitAsync(161, viewModel.TargetMailbox);
                // The case-insensitive Contains test already covers both exact strings, so any
                // response containing "mailbox limit." ends the run.
                if (isvalidated == "You have reached mailbox limit." || isvalidated == "You have reached the mailbox limit." || isvalidated.Contains("mailbox limit.", System.StringComparison.OrdinalIgnoreCase))
                {
                    await MessageBox.ShowAsync(HostWindow, "You have reached the mailbox limit. Please contact support for further assistance.", "Message", false, "OK");
                    Result = DialogResult.None;
                    Error = "You have reached the mailbox limit.";
                    Close();
                    ConnectivityHelper.Stop();
                    return;
                }
            }
            // A non-empty Messages collection means the user picked individual messages; otherwise
            // whole files are migrated from the checked nodes.
            if (viewModel.Messages.Count > 0)
            { await ExportSelectedMessagesAsync(viewModel); }
            else
            {
                await ExportMessagesAsync(viewModel);
            }
            ConnectivityHelper.Stop();
        }
    }


    /// <summary>
    /// Prepares the "NordeLix" folder under the destination and a time-stamped log file, then runs
    /// ExportToOffice365. Every exception from the export is caught and mapped to Result and Error,
    /// so the window closes after any outcome.
    /// </summary>
    private async Task ExportMessagesAsync(ExportProgressViewModel viewModel)
    {
        try
        {
            string NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
            Directory.CreateDirectory(NordeLixDir);
            // Colons and slashes are removed because they are not allowed in file names. For
            // example, a long time of 14:05:09 yields "logs (140509 ).log".
            viewModel.LogFilePath = NordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " ).log";
            viewModel.IsRunning = true;

            // Cancellation arrives here as OperationCanceledException, which the per-node loop
            // rethrows unchanged.
            await ExportToOffice365(NordeLixDir, viewModel, cts.Token);

            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine(DateTime.Now.ToString() + ":: [ Migration Completed! ]");
            }
            Result = DialogResult.Ok;
        }
        catch (OperationCanceledException)
        {
            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine(DateTime.Now.ToString() + ":: [ Cancelled By User! ]");

            }
            Error = "Process cancelled by user.";
            Result = DialogResult.Error;
        }
        catch (Exception ex)
        {
            // log error
            if (viewModel.LogFilePath != null)
            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine(DateTime.Now.ToString() + ":: Error: " + ex.Message);
            }
            // A blank exception message is replaced with generic text so the caller always has
            // something to show.
            Error = string.IsNullOrWhiteSpace(ex.Message) ? "An unexpected error occurred during migration." : ex.Message;
            Result = DialogResult.Error;
        }

        // Cleared after every outcome, before the window closes.
        viewModel.IsRunning = false;

        Close();
    }

    /// <summary>
    /// Walks Nodes in order and handles only the checked ones, one file at a time. For each file it
    /// builds the prefix, logs the job, opens the file read-only and parses it as OLM storage. It
    /// then hands the job to Graph for Primary or to EWS otherwise. Any exception stops the loop
    /// and propagates, so later nodes are skipped.
    /// </summary>
    public async Task ExportToOffice365(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
    {
        foreach (var node in viewModel.Nodes)
        {
            if (viewModel.IsNodeChecked(node))
            {

                try
                {
                    string OstFilePath = node.File;

                    // Options are compared as ints. Primary gives "P", and every other option
                    // (Archive, Group) gives "I".
                    string typePrefix = (int)viewModel.SelectedMailboxOption == (int)MailboxType.Primary ? "P" : "I";

                    string archivePart = string.IsNullOrEmpty(viewModel.ArchiveName) ? "Root" : viewModel.ArchiveName;
                    // For example, Primary with no archive name gives "P$Root", and Archive with
                    // the archive name "Old" gives "I$Old".
                    string valuePrefix = typePrefix + "$" + archivePart;

                    // Posted through the dispatcher because this code may be running off the UI
                    // thread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ExportCompleted = "Processing: " + Path.GetFileNameWithoutExtension(OstFilePath);
                    }, DispatcherPriority.Background);

                    lock (LogFileLock)
                    {
                        using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                        // Any option that is neither Primary nor Archive is labelled as a group
                        // mailbox, and "[Incremental]" is added only when that box is checked.
                        logFile.WriteLine(
                            $"{DateTime.Now}:: Migrating '{Path.GetFileName(OstFilePath)}' to '{viewModel.TargetMailbox}' " +
                            $"{((int)viewModel.SelectedMailboxOption == (int)MailboxType.Primary ? "[Primary Mailbox]" : viewModel.SelectedMailboxOption == MailboxType.Archive ? "[Archive Mailbox]" : "[Group Mailbox]")} " +
                            $"{(viewModel.IsIncrementalChecked ? "[Incremental]" : "")}"
                        );
                    }

                    // Carries the target and item-type flags, including Notes, to
                    // IncrementalHelper. The SystemFolderSettings below cover only contacts,
                    // calendar and tasks.
                    var config = new MigrationInfo
                    {
                        Server = viewModel.Server,
                        TenantId = viewModel.TenantId,
                        ClientId = viewModel.ClientId,
                        Prefix = valuePrefix,
                        OstFilePath = OstFilePath,
                        UserEmail = viewModel.TargetMailbox,
                        Mails = viewModel.IsMail,
                        Contacts = viewModel.IsContact,
                        Calendar = viewModel.IsCalendar,
                        Tasks = viewModel.IsTask,
                        Notes = viewModel.IsNote,
                        LogFilePath = viewModel.LogFilePath
                    };
                    // The finally releases this node's tracker whether the export completes, fails
                    // or is cancelled, so the next node starts with a new one.
                    try
                    {
                        _tracker = new IncrementalHelper(config);
                        // FileShare.Read lets other readers open the file during migration but
                        // blocks writers.
                        using (FileStream fs = new FileStream(OstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var olm = Aspose.Email.Storage.Olm.OlmStorage.FromStream(fs))
                        {
                            // System folders are always enabled here; the three checkboxes decide
                            // which kinds of them follow.
                            var Config = new MigrationConfig
                            {
                                OstFilePath = OstFilePath,
                                MigrateSystemFolders = true,
                                SystemFolderSettings = new SystemFolderSettings
                                {
                                    MigrateContacts = viewModel.IsContact,
                                    MigrateCalendar = viewModel.IsCalendar,
                                    MigrateTasks = viewModel.IsTask
                                }
                            };

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = "Verifying the client details...";
                            }, DispatcherPriority.Background);

                            // Primary mailboxes go through Graph; Archive and Group go through
                            // EWS.
                            if ((int)viewModel.SelectedMailboxOption == (int)MailboxType.Primary)
                                await ExportUsingGraph(node, olm, Config, viewModel, _tracker, token);
                            else
                                await ExportUsingEWS(node, olm, Config, viewModel, _tracker, token);
                        }
                    }
                    finally
                    {
                        DisposeTrackerSafely();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Both handlers rethrow unchanged, leaving the outcome to ExportMessagesAsync.
                    throw;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Builds a Graph client from client credentials; both it and the helper are disposed when the
    /// method returns. With an ArchiveName, items go under a folder of that name that is found or
    /// created; otherwise null is passed as the root.
    /// </summary>
    private async Task ExportUsingGraph(TreeNode node, Aspose.Email.Storage.Olm.OlmStorage olm, MigrationConfig config, ExportProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token)
    {
        using var graphClient = GraphOfficeHelper.CreateGraphClient(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret);
        using GraphOfficeHelper graphHelper = new GraphOfficeHelper(graphClient, config, viewModel);
        string rootFolderId = null;

        if (!string.IsNullOrWhiteSpace(viewModel.ArchiveName))
        {
            // Set directly, without going through the dispatcher as the other updates do.
            viewModel.CurrentFolderName = "Creating the local folder with name: " + viewModel.ArchiveName;
            rootFolderId = await graphHelper.GetOrCreateO365Folder(viewModel.ArchiveName);
        }

        await graphHelper.MigrateOSTFile(node, olm, viewModel, tracker, token, rootFolderId);
    }

    /// <summary>
    /// EWS route for Archive and Group mailboxes. It gets one OAuth token, binds an ExchangeService
    /// to the server's EWS endpoint, resolves the destination root and migrates. The lookup and
    /// migration run inside Task.Run, and UI updates inside it are posted through the dispatcher.
    /// </summary>
    private async Task ExportUsingEWS(
    TreeNode node,
    Aspose.Email.Storage.Olm.OlmStorage olm,
    MigrationConfig config,
    ExportProgressViewModel viewModel,
    IncrementalHelper tracker,
    CancellationToken token)
    {
        var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, config, viewModel);
        string accessToken = await ewsHelper.GetTokenAsync();
        ExchangeService ewsService = new ExchangeService
        {
            Url = MicrosoftEndpoints.Ews("https://" + viewModel.Server + "/EWS/Exchange.asmx")
        };
        // The token is fetched once before the migration, and every call through this service uses
        // it.
        ewsService.Credentials = new OAuthCredentials(accessToken);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            viewModel.CurrentFolderName = "Getting the root folder...";
        }, DispatcherPriority.Background);

        FolderId? archiveRootId = null;

        await Task.Run(async () =>
        {
            try
            {
                // Group resolves the group mailbox root; any other option resolves the in-place
                // archive root.
                if (viewModel.SelectedMailboxOption == MailboxType.Group)
                {
                    archiveRootId = await ewsHelper.GetInGroupMailboxRootFolderId(ewsService, viewModel);
                }
                else
                {
                    archiveRootId = await ewsHelper.GetInPlaceArchiveRootFolderId(ewsService, viewModel);
                }

                // A null root stops the migration before any folder is created.
                if (archiveRootId == null) throw new Exception("Root folder not found for the target mailbox.");
            }
            catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorExpiredSubscription)
            {
                // Only the ErrorExpiredSubscription code reaches this handler. It shows
                // InPlaceArchiveWindow modally on the UI thread, then replaces the EWS error with
                // a plain message that becomes the Error text. Other failures are rethrown as they
                // are.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var inPlaceArchiveWindow = new InPlaceArchiveWindow();
                    await inPlaceArchiveWindow.ShowDialog(this);
                }, DispatcherPriority.Background);

                throw new Exception("In-Place Archive not found for the user.");
            }
            catch (Exception)
            {
                throw;
            }

            // Items go to the mailbox root unless ArchiveName names a subfolder to create beneath
            // it.
            var destinationRoot = archiveRootId;

            if (!string.IsNullOrWhiteSpace(viewModel.ArchiveName))
            {
                lock (LogFileLock)
                {
                    using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                    logFile.WriteLine($"{DateTime.Now} Creating the Archive folder: {viewModel.ArchiveName}.");
                }
                destinationRoot = await ewsHelper.CreateSubFolder(ewsService, archiveRootId, viewModel.ArchiveName);
            }

            // The helper is passed both as the target and as an argument.
            await ewsHelper.MigrateOlmFile(node, olm, ewsService, ewsHelper, viewModel, tracker, token, destinationRoot);
        });
    }

    /// <summary>
    /// Same wrapper as ExportMessagesAsync but for selected messages. The difference is that
    /// cancellation sets Result to Error and leaves Error unchanged.
    /// </summary>
    public async Task ExportSelectedMessagesAsync(ExportProgressViewModel viewModel)
    {
        try
        {
            string NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
            Directory.CreateDirectory(NordeLixDir);
            viewModel.LogFilePath = NordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " ).log";
            viewModel.IsRunning = true;

            // Invoke runs the async lambda and returns its Task, so the await waits for the view
            // model updates.
            await Dispatcher.UIThread.Invoke(async () =>
            {
                viewModel.CurrentFolderName = "Verifying the client details...";
                viewModel.ExportCompleted = "Migrating in: " + viewModel.ArchiveName;
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = 100;
            }, DispatcherPriority.Background);

            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine($"{DateTime.Now}:: Starting Selected Messages Migration");
            }

            // Exceptions from here are logged and mapped to Result and Error below.
            await MigrateSelectedMessages(NordeLixDir, viewModel, cts.Token);

            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine($"{DateTime.Now}:: [Selected Messages Migration Completed]");
            }

            Result = DialogResult.Ok;
        }
        catch (OperationCanceledException)
        {
            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine($"{DateTime.Now}:: [Migration Cancelled]");
            }
            Result = DialogResult.Error;
        }
        catch (Exception ex)
        {
            lock (LogFileLock)
            {
                using StreamWriter logFile = new StreamWriter(viewModel.LogFilePath, true);
                logFile.WriteLine($"{DateTime.Now}:: [Migration Error] {ex.Message}");
            }
            Error = string.IsNullOrWhiteSpace(ex.Message) ? "An unexpected error occurred during migration." : ex.Message;
            Result = DialogResult.Error;
        }

        viewModel.IsRunning = false;
        Close();
    }


    /// <summary>
    /// Picks a branch from the mailbox option. Each branch resolves the destination, sets the
    /// progress maximum to the message count and uploads. Helpers get a null config because no file
    /// is read. For an option other than these three, nothing is uploaded.
    /// </summary>
    public async Task MigrateSelectedMessages(
    string nordeLixDir,
    ExportProgressViewModel viewModel,
    CancellationToken token)
    {
        string archiveName = viewModel.ArchiveName;
        string? rootFolderId = null;

        try
        {
            if ((int)viewModel.SelectedMailboxOption == (int)MailboxType.Primary)
            {
                using var graphClient = GraphOfficeHelper.CreateGraphClient(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret);
                // Primary uploads all messages in one helper call.
                using var graphHelper = new GraphOfficeHelper(graphClient, null, viewModel);

                if (!string.IsNullOrWhiteSpace(archiveName))
                {
                    viewModel.CurrentFolderName = "Creating folder in Primary Mailbox: " + archiveName;
                    // A new custom folder is created here, while the full-file path uses
                    // GetOrCreateO365Folder.
                    rootFolderId = await graphHelper.CreateCustomFolder(archiveName);
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // Progress now counts messages; for example, 25 selected messages give a range
                    // of 0 to 25.
                    viewModel.ProgressMaximum = viewModel.Messages.Count;
                }, DispatcherPriority.Background);

                await graphHelper.MigrateSelectedMessages(viewModel.Messages, archiveName, rootFolderId, token);
                return;
            }

            if (viewModel.SelectedMailboxOption == MailboxType.Archive)
            {
                // Archive and Group upload one message at a time through EwsUploader.
                using var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, null, viewModel);
                var accessToken = await ewsHelper.GetTokenAsync();
                var ewsService = new ExchangeService
                {
                    Url = MicrosoftEndpoints.Ews("https://" + viewModel.Server + "/EWS/Exchange.asmx")
                };
                ewsService.Credentials = new OAuthCredentials(accessToken);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.CurrentFolderName = "Getting the Archive folder...";
                }, DispatcherPriority.Background);

                var archiveId = await ewsHelper.GetInPlaceArchiveRootFolderId(ewsService, viewModel);
                var destinationRoot = archiveId;

                if (!string.IsNullOrWhiteSpace(archiveName))
                {
                    destinationRoot = await ewsHelper.CreateSubFolder(ewsService, archiveId, archiveName);
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = viewModel.Messages.Count;
                }, DispatcherPriority.Background);

                foreach (var message in viewModel.Messages)
                {
                    // Checked before each upload, so a cancel takes effect between messages.
                    token.ThrowIfCancellationRequested();
                    await EwsUploader.UploadMessageAsync(message, destinationRoot, ewsService, viewModel, ewsHelper, token);
                }

                return;
            }

            if (viewModel.SelectedMailboxOption == MailboxType.Group)
            {
                using var ewsHelper = new EWSOfficeHelper(viewModel.ClientId, viewModel.TenantId, viewModel.ClientSecret, null, viewModel);
                var accessToken = await ewsHelper.GetTokenAsync();
                var ewsService = new ExchangeService
                {
                    Url = MicrosoftEndpoints.Ews("https://" + viewModel.Server + "/EWS/Exchange.asmx")
                };
                ewsService.Credentials = new OAuthCredentials(accessToken);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.CurrentFolderName = "Getting the Group folder...";
                }, DispatcherPriority.Background);

                // Unlike the full-file path, no null check is made before a subfolder is created.
                var rootGroup = await ewsHelper.GetInGroupMailboxRootFolderId(ewsService, viewModel);
                var destinationRoot = rootGroup;

                if (!string.IsNullOrWhiteSpace(archiveName))
                {
                    destinationRoot = await ewsHelper.CreateSubFolder(ewsService, rootGroup, archiveName);
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = viewModel.Messages.Count;
                }, DispatcherPriority.Background);

                foreach (var message in viewModel.Messages)
                {
                    token.ThrowIfCancellationRequested();
                    await EwsUploader.UploadMessageAsync(message, destinationRoot, ewsService, viewModel, ewsHelper, token);
                }

                return;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
    }

    /// <summary>
    /// Dispose errors are swallowed, and the field is always cleared, so a later call finds null
    /// and does nothing.
    /// </summary>
    private void DisposeTrackerSafely()
    {
        try { _tracker?.Dispose(); } catch { }
        finally { _tracker = null; }
    }

    /// <summary>
    /// Same abort steps as the close button but with no confirmation; here the tracker is released
    /// before the token is cancelled.
    /// </summary>
    private void AbortBtn_Click(object sender, RoutedEventArgs e)
    {
        ConnectivityHelper.Stop();
        DisposeTrackerSafely();
        cts.Cancel();

        if (DataContext is ExportProgressViewModel vm)
        {
            vm.ExportCompleted = "Aborting...";
            vm.IsCancelled = true;
        }
    }

    /// <summary>
    /// Posts a form body with the hardware id, product id and escaped email; a null email is sent
    /// empty and a space becomes %20. Non-success statuses throw in EnsureSuccessStatusCode. Every
    /// exception becomes errorPrefix plus its message, so callers always get a string.
    /// </summary>
    public async Task<string> CheckMailboxLimitAsync(int productId, string email, string errorPrefix = "error|")
    {
        try
        {
            string postData = $"qt=activate-mailbox&hwid={hwid.get_ActualHardwareID(true)}&productid={productId}&email={Uri.EscapeDataString(email ?? string.Empty)}";

            using var content = new StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");
            // A new client is created and disposed on each call.
            using var httpClient = new HttpClient();
            HttpResponseMessage response = await httpClient.PostAsync("http://api.licensing.example", content);
            response.EnsureSuccessStatusCode();
            string respBody = await response.Content.ReadAsStringAsync();
            return respBody;
        }
        catch (Exception ex)
        {
            return errorPrefix + ex.Message;
        }
    }
}
