/*
 * Shows a window of past export history and lets the user retry or cancel, per history item, the
 * reprocessing of failed messages and of failed attachments. Each retry ensures the item has an
 * IncrementalHelper tracker and reads MigrationInfo from it. It then resolves credentials through
 * the settings service, opens the item's OLM file and passes it to a Graph or EWS helper with a
 * token linked to the window-wide cancellation source. The two retry kinds share one tracker per
 * item, so each path disposes it only while the other kind's processing flag is clear. Closing
 * while any item is flagged as processing asks for confirmation and cancels the global source
 * first. Opening the window loads history, and scrolling the grid to the bottom loads more.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Exchange.WebServices.Data;
using Aspose.Email.Storage.Olm;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using RalmeRex.Views;

namespace RalmeRex
{
    public partial class HistoryWindow : Window
    {
        /// <summary>
        /// Progress view model shared by every retry in this window; it starts with empty values,
        /// and each retry fills in the log path and mailbox fields before passing it to a helper.
        /// </summary>
        public readonly ExportProgressViewModel viewModel;
        private readonly ISettingsService _settingsService = new SettingsService();
        /// <summary>
        /// Vertical scrollbar found inside the history grid; it is kept so the PropertyChanged
        /// handler can be detached when the window closes or the search is redone.
        /// </summary>
        private ScrollBar? _verticalBar;

        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

        /// <summary>
        /// Window-wide cancellation source, linked into every retry's token so that one cancel
        /// stops all retries started here; it is never recreated, so once cancelled it stays
        /// cancelled.
        /// </summary>
        private readonly CancellationTokenSource globalCancellationTokenSource = new CancellationTokenSource();
        private CancellationToken GlobalCancellationToken => globalCancellationTokenSource.Token;
        public HistoryWindow()
        {
            InitializeComponent();
            this.Closed += OnClosed;
            DataContext = new HistoryWindowViewModel();
            viewModel = new ExportProgressViewModel([], string.Empty, Helpers.Enums.MailboxType.Primary, string.Empty);
        }

        /// <summary>
        /// Detaches the scroll handler so the scrollbar no longer references this window after it
        /// closes.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            if (_verticalBar is not null)
            {
                _verticalBar.PropertyChanged -= VerticalBar_PropertyChanged;
                _verticalBar = null;
            }
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        /// <summary>
        /// Closes at once when no item is flagged as processing, and does nothing if the
        /// DataContext is not a HistoryWindowViewModel.
        /// </summary>
        private async void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is HistoryWindowViewModel vm)
            {
                // Either kind of retry in progress on any item triggers the confirmation;
                // answering anything but Ok leaves the window open and the retries running.
                if (vm.HistoryCollection.Any(h => h.IsFailedProcessing)
                    || vm.HistoryCollection.Any(h => h.IsFailedAttachmentProcessing))
                {
                    var result = await MessageBox.ShowAsync(
                        HostWindow,
                        "Are you sure! you want to stop processing failed items?",
                        "Confirm",
                        showCancel: true,
                        okButtonText: "Yes");

                    if (result != MessageBox.MessageBoxResult.Ok)
                        return;

                    // Cancelling the global source reaches each running retry through its linked
                    // token before the flags are cleared below.
                    await StopProcessing();

                    foreach (var history in vm.HistoryCollection)
                    {
                        try
                        {
                            history.IsFailedProcessing = false;
                            history.IsFailedAttachmentProcessing = false;
                        }
                        catch { }
                        finally
                        {
                            // Trackers are disposed unconditionally here, since both kinds of
                            // processing are being stopped for every item.
                            try { history.tracker?.Dispose(); } catch { }
                            history.tracker = null;
                        }
                    }

                    this.Close();
                    return;
                }

                this.Close();
            }
        }

        /// <summary>
        /// The scroll handler is attached only after the data loads, because the grid's scrollbar
        /// may not exist before rows are present.
        /// </summary>
        private async void Window_Opened(object? sender, EventArgs e)
        {
            if (DataContext is HistoryWindowViewModel vm)
            {
                await vm.LoadHistoryData();
                Dispatcher.UIThread.Post(AttachScrollHandler, DispatcherPriority.Background);
            }
        }

        // ─────────────────────────────────────────
        // Failed items retry
        // ─────────────────────────────────────────
        private async void RetryFailedButton_Click(object? sender, RoutedEventArgs e)
        {
            // The history item arrives as the button's CommandParameter; any other sender or
            // parameter is ignored.
            if ((sender as Button)?.CommandParameter is not HistoryInfo history)
                return;

            // Reuses a tracker left by a running attachment retry on the same item instead of
            // opening a second one over the same folder.
            if (history.tracker == null)
                history.tracker = new IncrementalHelper(history.DbFolderPath);

            // Without MigrationInfo the retry returns silently, and a tracker created above stays
            // attached to the item.
            var migrationInfo = history.tracker?.MigrationInfo;
            if (migrationInfo is null)
                return;

            var server = migrationInfo.Server;
            var credentialId = migrationInfo.CredentialId;
            var tenant = migrationInfo.TenantId ?? string.Empty;
            var clientId = migrationInfo.ClientId ?? string.Empty;

            // A stored CredentialId above zero selects the credential record directly and supplies
            // the tenant too; otherwise the client id and secret are matched by tenant and client
            // id, and the tenant from MigrationInfo is used as is.
            string resolvedTenant, clientIdLocal, clientSecretLocal;

            // PRIORITY 1: Lookup by stored CredentialId
            if (credentialId > 0)
            {
                (resolvedTenant, clientIdLocal, clientSecretLocal) = await _settingsService.GetCredentialsByIdAsync(credentialId);
            }
            else
            {
                // FALLBACK: lookup by tenant and client id
                (clientIdLocal, clientSecretLocal) = await _settingsService.GetCredentialsByTenantAndClientIdAsync(tenant, clientId);
                resolvedTenant = tenant;
            }

            // Both client id and secret must be non-blank; otherwise an error box is shown and no
            // migration starts.
            if (!string.IsNullOrWhiteSpace(clientSecretLocal) && !string.IsNullOrWhiteSpace(clientIdLocal))
            {
                viewModel.LogFilePath = history.LogFilePath; viewModel.TargetMailbox = viewModel.UserEmail = history.UserEmail;
                var folderInfo = new DirectoryInfo(history.DbFolderPath);
                try
                {
                    // A fresh per-item source is created on each retry, so the item's cancel
                    // button can stop this run alone.
                    history.FailedCancellationTokenSource = new CancellationTokenSource();
                    // The linked token is cancelled when either the window-wide source or this
                    // item's source is cancelled.
                    var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(GlobalCancellationToken, history.FailedCancellationToken);
                    // The database folder name decides the path: a name starting with "Graph" uses
                    // the Graph helper, and any other name uses EWS against the server recorded in
                    // MigrationInfo.
                    if (folderInfo.Name.StartsWith("Graph"))
                    {
                        using var graphClient = GraphOfficeHelper.CreateGraphClient(clientIdLocal, resolvedTenant, clientSecretLocal);
                        using GraphOfficeHelper microsoftGraphHelper = new GraphOfficeHelper(graphClient, null, viewModel);
                        using FileStream ostFileStream = new FileStream(history.OstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using OlmStorage olmStorage = OlmStorage.FromStream(ostFileStream);
                        await microsoftGraphHelper.MigrateFailedMessages(olmStorage, history, history.tracker, linkedToken.Token);
                    }
                    else
                    {
                        // The EWS path first gets an access token from the helper, then builds an
                        // ExchangeService with OAuth credentials for the history's mailbox before
                        // reading the OLM file.
                        EWSOfficeHelper eWSOfficeHelper = new EWSOfficeHelper(clientIdLocal, resolvedTenant, clientSecretLocal, null, viewModel);
                        var accessToken = await eWSOfficeHelper.GetTokenAsync();
                        var exchangeService = new ExchangeService { Url = MicrosoftEndpoints.Ews($"https://{server}/EWS/Exchange.asmx") };
                        exchangeService.Credentials = new OAuthCredentials(accessToken);
                        eWSOfficeHelper.ConfigureExchangeService(exchangeService, history.UserEmail);
                        using FileStream ostFileStream = new FileStream(history.OstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using OlmStorage olmStorage = OlmStorage.FromStream(ostFileStream);
                        await eWSOfficeHelper.MigrateFailedMessages(olmStorage, exchangeService, history, history.tracker, eWSOfficeHelper, linkedToken.Token);
                    }
                    // Refresh runs only when migration finishes without throwing; a cancellation
                    // skips it and goes straight to cleanup.
                    history.Refresh();
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    try { history.FailedCancellationTokenSource?.Dispose(); } catch { }
                    // The tracker is released only if an attachment retry on the same item is not
                    // still using it.
                    if (!history.IsFailedAttachmentProcessing)
                    {
                        try { history.tracker?.Dispose(); } catch { }
                        history.tracker = null;
                    }
                }
            }
            else
            {
                await MessageBox.ShowAsync(HostWindow, "Credentials not found for the selected history item.", "Error", showCancel: false, okButtonText: "OK");
            }
        }

        // ─────────────────────────────────────────
        // Failed attachments retry
        // ─────────────────────────────────────────
        private async void RetryFailedAttachmentButton_Click(object? sender, RoutedEventArgs e) 
        {
            // Same credential resolution as the failed-items retry, but it uses the attachment
            // token source and the attachment processing flag.
            if ((sender as Button)?.CommandParameter is not HistoryInfo history)
                return;

            if (history.tracker == null)
                history.tracker = new IncrementalHelper(history.DbFolderPath);

            var migrationInfo = history.tracker?.MigrationInfo;
            if (migrationInfo is null)
                return;

            var credentialId = migrationInfo.CredentialId;
            var tenant = migrationInfo.TenantId ?? string.Empty;
            var clientId = migrationInfo.ClientId ?? string.Empty;

            string resolvedTenant, clientIdLocal, clientSecretLocal;

            // PRIORITY 1: Lookup by stored CredentialId
            if (credentialId > 0)
            {
                (resolvedTenant, clientIdLocal, clientSecretLocal) = await _settingsService.GetCredentialsByIdAsync(credentialId);
            }
            else
            {
                // FALLBACK: lookup by tenant and client id
                (clientIdLocal, clientSecretLocal) = await _settingsService.GetCredentialsByTenantAndClientIdAsync(tenant, clientId);
                resolvedTenant = tenant;
            }

            if (!string.IsNullOrWhiteSpace(clientSecretLocal) && !string.IsNullOrWhiteSpace(clientIdLocal))
            {
                viewModel.LogFilePath = history.LogFilePath; viewModel.TargetMailbox = viewModel.UserEmail = history.UserEmail;
                var folderInfo = new DirectoryInfo(history.DbFolderPath);
                // Only database folders whose name starts with "Graph" go on to upload
                // attachments; for other names this handler does nothing after resolving
                // credentials.
                if (folderInfo.Name.StartsWith("Graph"))
                {
                    try
                    {
                        var graphClient = GraphOfficeHelper.CreateGraphClient(clientIdLocal, resolvedTenant, clientSecretLocal);
                        GraphOfficeHelper microsoftGraphHelper = new GraphOfficeHelper(graphClient, null, viewModel);
                        history.FailedAttachmentCancellationTokenSource = new CancellationTokenSource();
                        var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(GlobalCancellationToken, history.FailedAttachmentCancellationToken);
                        using (FileStream ostFileStream = new FileStream(history.OstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (OlmStorage olmStorage = OlmStorage.FromStream(ostFileStream))
                        {
                            await microsoftGraphHelper.UploadFailedAttachmentsAsync(olmStorage, history, history.tracker, linkedToken.Token);
                        }
                        // After the upload, the count shown to the user is reread from the tracker
                        // rather than taken from the helper.
                        if (history.tracker != null)
                            history.FailedAttachmentCount = history.tracker.GetFailedAttachmentCount();
                    }
                    catch (OperationCanceledException) { }
                    catch (ObjectDisposedException) { }
                    finally
                    {
                        try { history.FailedAttachmentCancellationTokenSource?.Dispose(); } catch { }
                        // Mirrors the failed-items path: the shared tracker is kept while
                        // failed-message processing is flagged on this item.
                        if (!history.IsFailedProcessing)
                        {
                            try { history.tracker?.Dispose(); } catch { }
                            history.tracker = null;
                        }
                    }
                }
            }
            else
            {
                await MessageBox.ShowAsync(HostWindow, "Credentials not found for the selected history item.", "Error", showCancel: false, okButtonText: "OK");
            }
        }

        // ─────────────────────────────────────────
        // Cancel failed items retry
        // ─────────────────────────────────────────
        private async void CancelRetryButton_Click(object? sender, RoutedEventArgs e)
        {
            // Button is fully qualified here; it resolves to the same Avalonia button type as in
            // the retry handlers.
            var commandParameter = (sender as Avalonia.Controls.Button)?.CommandParameter;
            if (commandParameter is not HistoryInfo history) return;

            try
            {
                // The processing flag is cleared only after CancelProcessing completes; if it
                // throws, the catch below swallows the error and the flag and tracker stay as they
                // were.
                await history.CancelProcessing();
                history.IsFailedProcessing = false;
                history.Refresh();
                try { history.FailedCancellationTokenSource?.Dispose(); } catch { }

                // The tracker is kept when the attachment retry for this item is still flagged as
                // running.
                if (!history.IsFailedAttachmentProcessing)
                {
                    try { history.tracker?.Dispose(); } catch { }
                    history.tracker = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        // ─────────────────────────────────────────
        // Cancel failed attachments retry
        // ─────────────────────────────────────────

        private async void CancelAttachmentRetryButton_Click(object? sender, RoutedEventArgs e) 
        {
            var commandParameter = (sender as Avalonia.Controls.Button)?.CommandParameter;
            if (commandParameter is not HistoryInfo history) return;

            try
            {
                // Uses the same CancelProcessing call as the failed-items cancel, then clears only
                // the attachment flag.
                await history.CancelProcessing();
                history.IsFailedAttachmentProcessing = false;
                history.Refresh();
                try { history.FailedAttachmentCancellationTokenSource?.Dispose(); } catch { }

                // The tracker is disposed only when failed-message processing on this item is no
                // longer flagged.
                if (!history.IsFailedProcessing)
                {
                    try { history.tracker?.Dispose(); } catch { }
                    history.tracker = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Cancels the window-wide source, which stops every retry started from this window.
        /// </summary>
        private async System.Threading.Tasks.Task StopProcessing()
        {
            // Skips cancelling a source that is already cancelled, so repeated close attempts do
            // not request it again.
            if (globalCancellationTokenSource != null && !globalCancellationTokenSource.IsCancellationRequested)
            {
                await globalCancellationTokenSource.CancelAsync();
            }
        }

        /// <summary>
        /// Finds the grid's vertical scrollbar in the visual tree and subscribes to its property
        /// changes, first removing any earlier subscription so the handler is never attached twice.
        /// </summary>
        private void AttachScrollHandler()
        {
            if (HistoryDataGrid is null)
                return;

            if (_verticalBar is not null)
            {
                _verticalBar.PropertyChanged -= VerticalBar_PropertyChanged;
                _verticalBar = null;
            }

            var bar = HistoryDataGrid
                .GetVisualDescendants()
                .OfType<ScrollBar>()
                .FirstOrDefault(sb => sb.Orientation == Avalonia.Layout.Orientation.Vertical);

            if (bar is not null)
            {
                _verticalBar = bar;
                _verticalBar.PropertyChanged += VerticalBar_PropertyChanged;
            }
            else
            {
                // The scrollbar may not be in the visual tree yet, so the search is posted again
                // at Background priority and repeats until one is found.
                Dispatcher.UIThread.Post(AttachScrollHandler, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Filters out every property change except Value, so layout and range changes do not
        /// trigger loading.
        /// </summary>
        private void VerticalBar_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            if (sender is not ScrollBar bar || e.Property != RangeBase.ValueProperty)
                return;

            if (DataContext is not HistoryWindowViewModel vm)
                return;

            // Stops requesting pages once the view model reports there is no more history.
            if (!vm.HasMore)
                return;

            double currentValue = bar.Value;
            double bottom = bar.Maximum;
            // The half-unit tolerance absorbs floating-point rounding at the end of the scroll;
            // with Maximum 500, a Value of 499.6 gives 0.4 and loads more, while 499 gives 1.0 and
            // does not.
            if (bottom - currentValue <= 0.5)
            {
                vm.LoadMoreHistory();
            }
        }
    }
}
