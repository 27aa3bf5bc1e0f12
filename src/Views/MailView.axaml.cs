/*
 * Loads Outlook OLM archives into folder trees and lets the user browse, save, open and print
 * messages and attachments; it also routes toolbar buttons to the export, bulk migration, history,
 * activation and about dialogs. When the control loads it copies IsDemo from the host MainWindow
 * and opens either an .olm path given as the first command-line argument or the saved last-opened
 * path. OpenFile adds a path to the MainWindowViewModel's OlmFilePaths list. ClearTree then
 * empties the mail, calendar, contact, task and note trees, and RefreshTree refills them from
 * every listed path, so each added file rebuilds all trees. Selecting a folder resets the quick
 * filters and loads the first batch through LoadMoreCommand, and selecting a message fetches its
 * attachments. Save, open and print actions are gated by a demo flag and write through the
 * platform storage pickers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using Aspose.Email;
using Aspose.Email.Mapi;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;

namespace RalmeRex.Views;

public partial class MailView : UserControl
{
    /// <summary>
    /// Looked up on every access. It is null while the control is detached or when its top level is
    /// not a Window, so the handlers that use the null-forgiving operator depend on being attached.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
    /// <summary>
    /// Starts as true and is replaced only in the Loaded handler when the host is a MainWindow.
    /// Until then the attachment and print actions stay blocked.
    /// </summary>
    public bool IsDemo = true;
    
    public MailView()
    {

        InitializeComponent();
        // Children come from each TreeNode's Nodes property, which makes the tree recursive. Both
        // template arguments are ignored, and every item's visual is built by BuildMailNodeItem.
        FolderTree.ItemTemplate = new Avalonia.Controls.Templates.FuncTreeDataTemplate<TreeNode>((_, _) => BuildMailNodeItem(), node => node.Nodes);

        // This work waits for Loaded because TopLevel.GetTopLevel only finds the host window once
        // the control is attached.
        this.Loaded += async (sender, eventArgs) =>
        {
            if (HostWindow is MainWindow mainWindow)
            {
                IsDemo = mainWindow.IsDemo;

                if (DataContext is MailViewModel vm)
                {
                    vm.IsDemo = IsDemo;

                    // This is the path saved by RefreshTree on an earlier run. It may be null.
                    string? path = await vm._settingsService.GetLastOpenedFilePathAsync();

                    // Check for OLM file passed via command line — overrides the saved file
                    string[] args = Environment.GetCommandLineArgs();
                    // Only args[1] is checked, because args[0] is the program itself. ToLower
                    // makes the test case-insensitive, so "Archive.OLM" also counts.
                    if (args.Length > 1 && args[1].ToLower().EndsWith(".olm"))
                        path = args[1];

                    // A saved path whose file no longer exists is skipped here with no message.
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        await OpenFile(path);
                }
            }
        };
    }

    /// <summary>
    /// The picker allows several files. Each one goes through OpenFile in turn, so choosing three
    /// new files clears and rebuilds the trees three times.
    /// </summary>
    private async void OpenFileButton_Click(object? sender, RoutedEventArgs e)
    {
        // The picker is resolved from App.TopLevel rather than from this control.
        var topLevel = TopLevel.GetTopLevel(App.TopLevel!);
        if (topLevel == null) return;

        var storage = topLevel.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open OLM File",
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("OLM File")
                {
                    Patterns = new[] { "*.olm", "*.olm" },
                    MimeTypes = new[] { "application/octet-stream" }
                }
            },
            AllowMultiple = true
        });

        if (files.Count > 0)
        {
            foreach (var file in files)
            {
                // LocalPath turns the picker's file URI into the filesystem path that OpenFile
                // checks with File.Exists.
                await OpenFile(file.Path.LocalPath);
            }
        }
    }

    /// <summary>
    /// Export needs at least one opened archive and hands the full OlmFilePaths list to the export
    /// view model, so it covers every opened file.
    /// </summary>
    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        MainWindow mainWindow = (HostWindow as MainWindow)!;
        try
        {
            if (mainWindow.DataContext is MainWindowViewModel vm)
            {
                if (vm.OlmFilePaths.Count < 1)
                {
                    await MessageBox.ShowAsync(HostWindow!, "Please click on open button to select the folder!", "Message", false, "OK");
                    return;
                }

                var exportVm = new ExportWindowViewModel(vm.OlmFilePaths);
                var window = new ExportWindow(mainWindow)
                {
                    DataContext = exportVm,
                };
                // The dialog is modal, so this await returns only after the export window closes.
                await window.ShowDialog(HostWindow!);
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(HostWindow!, ex.Message, "Error", false, "OK");
        }
    }

    /// <summary>
    /// Opens the history window as a modal dialog over the host window.
    /// </summary>
    private async void HistoryButton_Click(object? sender, RoutedEventArgs e)
    {
        var window = new HistoryWindow();
        await window.ShowDialog(HostWindow!);
    }

    /// <summary>
    /// The bulk migration window opens only when the host is a MainWindow whose DataContext is a
    /// MainWindowViewModel. Otherwise the click does nothing.
    /// </summary>
    private async void BulkMigrateButton_Click(object? sender, RoutedEventArgs e)
    {
        var mainWindow = HostWindow as MainWindow;
        try
        {
            if (mainWindow?.DataContext is RalmeRex.ViewModels.MainWindowViewModel)
            {
                var bulkWindow = new RalmeRex.BulkMigrationWindow(mainWindow);
                await bulkWindow.ShowDialog(mainWindow);
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(mainWindow!, ex.Message, "Error", false, "OK");
        }
    }

    private async void BuyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Opens the purchase page through FileHelper.OpenUrl.
        await RalmeRex.Helpers.FileHelper.OpenUrl("https://www.vendor.example/olm-to-office-365-migration-tool/purchase.php");
    }

    /// <summary>
    /// Online activation passes the window's tlli value to ActivateWindow.
    /// </summary>
    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var window = HostWindow as MainWindow;
        if (window != null)
        {
            var tlli = window.tlli;
            var activate = new ActivateWindow(tlli);
            await activate.ShowDialog(HostWindow!);
            if (activate.Result == DialogResult.Ok)
            {
                // Exit is set before Close, so the flag is already true while the main window is
                // closing.
                window.Exit = true;
                window.Close();
            }
        }
    }

    private async void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        var window = HostWindow as MainWindow;
        if (window != null)
        {
            var activate = new AboutWindow();
            await activate.ShowDialog(HostWindow!);
        }
    }

    private void SoftwareGuideButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed for the OS to open a web address in the default browser.
            // Any failure to launch is swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.vendor.example/olm-to-office-365-migration-tool/how-it-works.php",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Fail silently
        }
    }

    /// <summary>
    /// Offline activation also passes tlli. On success it sets Exit but leaves the main window
    /// open.
    /// </summary>
    private async void OfflineActivationButton_Click(object? sender, RoutedEventArgs e)
    {
        var window = HostWindow as MainWindow;
        if (window != null)
        {
            var tlli = window.tlli;
            var activate = new OfflineLicenseWindow(tlli);
            await activate.ShowDialog(window);
            if (activate.Result == DialogResult.Ok)
            {
                window.Exit = true;
            }
        }
    }

    /// <summary>
    /// A folder selection restarts paging at zero, empties both message lists, and resets the
    /// unread and attachment filters and the search text before loading the first batch.
    /// </summary>
    private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MailViewModel vm)
        {
            vm.SelectedNode = FolderTree.SelectedItem as RalmeRex.Models.TreeNode;

            if(vm.SelectedNode is not null)
            {
                vm.LoadIndex = 0;
                vm.Messages.Clear();
                vm.FilteredMessages.Clear();

                vm.IsUnreadChecked = false;
                vm.IsHasAttachmentsChecked = false;
                vm.FilterText = "";
                await vm.LoadMoreCommand();

                // The first message and HasMessages are only updated when LoadIndex is at most 20
                // after this load. A load that leaves LoadIndex at 21 or more touches neither.
                if (vm.LoadIndex <= 20)
                {
                    // OfType skips group header rows, so the first actual message is selected.
                    // When the list is empty, FirstOrDefault gives null and HasMessages becomes
                    // false.
                    vm.SelectedMessage = vm.FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
                    vm.HasMessages = vm.FilteredMessages.Count > 0;
                }
            }

        }
    }

    private async void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // If the selected item is a group header, advance to the next selectable item
            if (ListView.SelectedItem is RalmeRex.Models.GroupHeaderItem)
            {
                // Moves the selection one row down, to the item right after the header, and the
                // rest of the handler then works with that item.
                ListView.SelectedIndex = ListView.SelectedIndex + 1;
            }

            if (DataContext is MailViewModel vm)
            {
                // Cleared on every selection change, including when nothing is selected, so one
                // message's attachments never show under another.
                vm.Attachments.Clear();
                if (ListView.SelectedItem is MessageInfo selected)
                {
                    vm.SelectedMessage = selected;

                    if (selected.HasAttachment)
                    {
                       // Attachments are read from the selected folder's archive file by EntryId,
                       // and only for messages flagged HasAttachment. Any failure here is ignored
                       // by the catch below.
                       var attachments = await OLMHelper.FetchAttachmentsAsync(vm.SelectedNode?.File, selected.EntryId);

                        foreach (var attachment in attachments)
                        {
                            vm.Attachments.Add(attachment);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void SearchBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The search flyout is attached to the pressed control itself, so pressing anywhere on the
        // border opens it.
        if (sender is Control c)
            Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(c);
    }
 
    private async void OpenAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Checks this control's IsDemo field, which was copied from MainWindow on load.
            if (IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow!, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }

            if (sender is MenuItem menuItem)
            {
                if (menuItem.CommandParameter is MapiAttachment attachment)
                {
                    // Only a MapiAttachment command parameter is acted on. FileHelper saves it and
                    // opens it, and errors are ignored.
                    await FileHelper.SaveAndOpenAttachment(attachment);
                }
            }
        }
        catch(Exception)
        {
            // ignored
        }
    }

    private async void SaveAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow!, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }

            var topLevel = TopLevel.GetTopLevel(App.TopLevel!);

            if (sender is MenuItem menuItem)
            {
                var param = menuItem.CommandParameter;
                if (param is MapiAttachment attachment)
                {
                    // The extension keeps its original case and may be empty. For "report.PDF" the
                    // filter becomes "PDF File" with pattern "*.PDF". For a name with no extension
                    // it becomes " File" with pattern "*".
                    var ext = System.IO.Path.GetExtension(attachment.FileName) ?? string.Empty;

                    var storage = topLevel.StorageProvider;
                    var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save Attachment",
                        SuggestedFileName = attachment.FileName,
                        DefaultExtension = ext,
                        ShowOverwritePrompt = true,
                        FileTypeChoices = new List<FilePickerFileType>
                        {
                            new FilePickerFileType(ext.TrimStart('.').ToUpper() + " File")
                            {
                                // The MIME type comes from the attachment's MimeTag.
                                Patterns = new[] { $"*{ext}" },
                                MimeTypes = new[] { attachment.MimeTag }
                            }
                        }

                    });

                    // file is null when the user cancels the picker, and then nothing is written.
                    if (file != null)
                    {
                        // The stream is disposed when this block ends, after attachment.Save has
                        // written the whole attachment.
                        await using var stream = await file.OpenWriteAsync();
                        attachment.Save(stream);
                    }
                }
            }
        }
        catch(Exception ex)
        {
            // Unlike the open action, a failed save is reported to the user.
            await MessageBox.ShowAsync(HostWindow!, $"Could not save the attachment: {ex.Message}", "Error", false, "OK");
        }
    }

    private async void SaveMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Checks the application-wide App.IsDemo rather than this control's IsDemo field.
            if (App.IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow!, "You are using the demo version of the software, Please activate the software by purchasing a suitable license to use this feature.", "Message", false, "OK");
                return;
            }

            var topLevel = TopLevel.GetTopLevel(App.TopLevel!);

            if (sender is MenuItem menuItem)
            {
                    var param = menuItem.CommandParameter;
                    if (param is MessageInfo message)
                    {
                        string fileName = message.Subject;
                        // An empty or null subject falls back to "(no subject)", which is not
                        // sanitized.
                        if (fileName == "" || fileName == null)
                        {
                            fileName = "(no subject)";
                        }
                        else
                        {
                            // Each character that is invalid in file names becomes "_". On Windows
                            // "Re: Q3/Q4" becomes "Re_ Q3_Q4". On Linux only '/' and '\0' are
                            // invalid, so the result is "Re: Q3_Q4".
                            fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
                        }

                        // The suggested name is cut to 25 characters after sanitizing, so a
                        // 40-character subject keeps only its first 25.
                        fileName = fileName.Length > 25 ? fileName.Substring(0, 25) : fileName;

                        // EML is listed first among the choices and is also the default extension.
                        string? ext = ".eml";
                        var storage = topLevel.StorageProvider;
                        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                        {
                            Title = "Save Message",
                            SuggestedFileName = fileName,
                            DefaultExtension = ext,
                            ShowOverwritePrompt = true,
                            FileTypeChoices = new List<FilePickerFileType>
                            {
                                    new FilePickerFileType(ext.TrimStart('.').ToUpper() + " Format")
                                    {
                                        Patterns = new[] { $"*{ext}" }
                                    },
                                        new FilePickerFileType("EMLX Format")
                                    {
                                        Patterns = new[] { "*.emlx" }
                                    },
                                     new FilePickerFileType("PDF Format")
                                    {
                                        Patterns = new[] { "*.pdf" }
                                    },
                                      new FilePickerFileType("MSG Format")
                                    {
                                        Patterns = new[] { "*.msg" }
                                    },
                                   new FilePickerFileType("HTML Format")
                                    {
                                        Patterns = new[] { "*.html" }
                                    },
                                   new FilePickerFileType("MHTML Format")
                                    {
                                        Patterns = new[] { "*.mhtml" }
                                    },
                                  new FilePickerFileType("Outlook Template Format")
                                    {
                                        Patterns = new[] { "*.oft" }
                                    }
                            }

                        });

                        if (file != null)
                        {
                            if (DataContext is MailViewModel vm)
                            {
                                // The full message is fetched again by EntryId from the selected
                                // folder's file. SelectedNode and its File must therefore be set
                                // and must hold this message.
                                var mapiMessage = await OLMHelper.FetchMessageAsync(vm.SelectedNode!.File!, message.EntryId);
                                // The sender fields are overwritten with the sent-representing
                                // values, so every output format shows the on-behalf-of identity
                                // as the sender.
                                mapiMessage.SenderName = mapiMessage.SentRepresentingName;
                                mapiMessage.SenderEmailAddress = mapiMessage.SentRepresentingEmailAddress;
                                mapiMessage.SenderSmtpAddress = mapiMessage.SentRepresentingSmtpAddress;

                                var mailConversionOptions = new MailConversionOptions
                                {
                                    ConvertAsTnef = false,
                                };

                                // The conversion to MailMessage feeds every branch except PDF,
                                // which renders the MapiMessage directly.
                                var msg = mapiMessage.ToMailMessage(mailConversionOptions);

                                // When the body is detected as HTML it is copied into HtmlBody, so
                                // the exported formats render it as HTML rather than as plain
                                // text.
                                if (RalmeRex.Helpers.PdfHelper.IsHtml(msg.Body))
                                {
                                    msg.HtmlBody = msg.Body;
                                }

                                // The target stream is opened once, before the switch, and each
                                // format branch writes into it.
                                await using var fileStream = await file.OpenWriteAsync();

                                // The format follows the extension of the name the user typed, not
                                // the chosen filter. "Notes.PDF" gives "pdf", and "notes.txt"
                                // falls through to EML.
                                var ext2 = Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant();
                                switch (ext2)
                                {
                                    case "pdf":
                                        {
                                            // The PDF is rendered to a temporary file with a
                                            // unique GUID name and then copied into the picked
                                            // file's stream.
                                            string tempPdf = Path.Combine(Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.pdf");
                                            try
                                            {
                                                await PdfHelper.SaveAsPdfAsync(mapiMessage, tempPdf, renderCidImages: true, renderExternalImages: true)
                                                               .ConfigureAwait(false);

                                                await using var pdfStream = new FileStream(
                                                    tempPdf, FileMode.Open, FileAccess.Read, FileShare.Read);

                                                await pdfStream.CopyToAsync(fileStream).ConfigureAwait(false);
                                                await fileStream.FlushAsync().ConfigureAwait(false);
                                            }
                                            finally
                                            {
                                                // The temporary PDF is deleted even when rendering
                                                // or copying fails, and errors from the delete
                                                // itself are ignored.
                                                try { if (File.Exists(tempPdf)) File.Delete(tempPdf); } catch { }
                                            }
                                            break;
                                        }
                                    case "emlx":
                                        // EMLX uses the library's default EMLX options.
                                        msg.Save(fileStream, SaveOptions.DefaultEmlx);
                                        break;
                                    case "msg":
                                        // MSG is written with the library's Unicode MSG defaults.
                                        msg.Save(fileStream, SaveOptions.DefaultMsgUnicode);
                                        break;
                                    case "html":
                                        {
                                            // HTML output includes the header with full sender and
                                            // recipient addresses and renders calendar events.
                                            // Resources are set to SaveToFile mode.
                                            var htmlOptions = new HtmlSaveOptions
                                            {
                                                ResourceRenderingMode = ResourceRenderingMode.SaveToFile,
                                                HtmlFormatOptions = HtmlFormatOptions.WriteHeader |
                                                                    HtmlFormatOptions.WriteCompleteEmailAddress |
                                                                    HtmlFormatOptions.WriteCompleteToEmailAddress |
                                                                    HtmlFormatOptions.WriteCompleteCcEmailAddress |
                                                                    HtmlFormatOptions.WriteCompleteBccEmailAddress |
                                                                    HtmlFormatOptions.RenderCalendarEvent
                                            };
                                            msg.Save(fileStream, htmlOptions);
                                        }
                                        break;
                                    case "mhtml":
                                        {
                                            // MHTML output uses an Outlook-style header with full
                                            // addresses, keeps the original date and includes
                                            // attachments.
                                            var mhtML = new MhtSaveOptions
                                            {
                                                MhtFormatOptions =
                                                    MhtFormatOptions.WriteHeader |
                                                    MhtFormatOptions.WriteCompleteEmailAddress |
                                                    MhtFormatOptions.WriteCompleteToEmailAddress |
                                                    MhtFormatOptions.WriteCompleteCcEmailAddress |
                                                    MhtFormatOptions.WriteCompleteBccEmailAddress |
                                                    MhtFormatOptions.DisplayAsOutlook,
                                                PreserveOriginalDate = true,
                                                SaveAttachments = true
                                            };
                                            msg.Save(fileStream, mhtML);
                                        }
                                        break;
                                    case "oft":
                                        // OFT is written with the library's default Outlook
                                        // template options.
                                        msg.Save(fileStream, SaveOptions.DefaultOft);
                                        break;
                                    // Covers .eml and any extension not matched above.
                                    default: // .eml
                                        msg.Save(fileStream, SaveOptions.DefaultEml);
                                        break;
                                }
                            }
                        }
                    }
            }
        }
        catch (Exception ex)
        {
            // After the PDF branch's ConfigureAwait(false), this catch may run off the UI thread,
            // so the error dialog is dispatched to the UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                MessageBox.ShowAsync(HostWindow!, $"Could not save the message: {ex.Message}", "Error", false, "OK"));
        }
    }

    private async void PrintMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(HostWindow!, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }

            {
                if (DataContext is MailViewModel vm)
                {
                    // The viewer's print UI is opened from the UI thread. Any error is swallowed
                    // by the catch below.
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        vm.MailViewer.ShowPrintUI();
                    });
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Resets the read, unread and attachment filters and the search text, then reloads the current
    /// folder from index zero.
    /// </summary>
    private async void ClearQuickFiltersButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MailViewModel vm)
        {
            vm.IsReadChecked = false;
            vm.IsUnreadChecked = false;
            vm.IsHasAttachmentsChecked = false;

            vm.LoadIndex = 0;
            vm.Messages.Clear();
            vm.FilteredMessages.Clear();

            vm.IsUnreadChecked = false;
            vm.IsHasAttachmentsChecked = false;
            vm.FilterText = "";
            await vm.LoadMoreCommand();
        }
    }
    
    #region Commands
    /// <summary>
    /// A path is added only when it is non-empty, exists, and is not already in OlmFilePaths,
    /// compared with ordinary string equality. An already-listed path does nothing.
    /// </summary>
    private async Task OpenFile(string olmFilePath)
    {
        var window = (HostWindow as MainWindow)!;
        try
        {
            if (window.DataContext is MainWindowViewModel mainViewModel && DataContext is MailViewModel vm)
            {
                if (!string.IsNullOrEmpty(olmFilePath) && File.Exists(olmFilePath))
                {
                    if (!mainViewModel.OlmFilePaths.Contains(olmFilePath))
                    {
                        // Errors from adding, clearing or refreshing are collected and shown as a
                        // load failure. The path is added first, so it stays in OlmFilePaths even
                        // if loading fails.
                        Exception? lastEx = null;
                        try
                        {
                            mainViewModel.OlmFilePaths.Add(olmFilePath);
                            await ClearTree(mainViewModel);
                            await RefreshTree(mainViewModel);
                        }
                        catch (Exception ex)
                        {
                            lastEx = ex;
                        }

                        if (lastEx != null)
                        {
                            await MessageBox.ShowAsync(HostWindow!,
                                $"Failed to load OLM file: {lastEx.Message}",
                                "Error", false, "OK");
                        }
                    }
                }
                else
                {
                    // An empty or missing path clears the saved last-opened path, so the next
                    // launch does not try it again.
                    await vm._settingsService.SaveLastOpenedFilePathAsync(null);
                }
            }
        }
        catch (Exception ex)
        {
            // Reached for errors outside the inner load, such as a failed settings save.
            await MessageBox.ShowAsync(window, ex.Message, "Error", false, "OK");
        }
    }
    
    /// <summary>
    /// Rebuilds each view's tree from every listed archive, in list order. The calendar is updated
    /// after each of its populates.
    /// </summary>
    private async Task RefreshTree(MainWindowViewModel mainViewModel)
    {
        foreach (string olmFilePath in mainViewModel.OlmFilePaths)
        {
            if (DataContext is MailViewModel mailViewModel)
            {
                await mailViewModel.PopulateTree(olmFilePath);
                // Runs once per archive, so after the loop the saved last-opened path is the last
                // entry in OlmFilePaths.
                await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(olmFilePath);
            }
            if (mainViewModel.CalendarView is CalendarViewModel calendarViewModel)
            {
                await calendarViewModel.PopulateTree(olmFilePath);
                await calendarViewModel.UpdateCalendar();
            }
            if (mainViewModel.ContactView is ContactViewModel contactViewModel)
            {
                await contactViewModel.PopulateTree(olmFilePath);
            }
            if (mainViewModel.TaskView is TaskViewModel taskViewModel)
            {
                await taskViewModel.PopulateTree(olmFilePath);
            }
            if (mainViewModel.NoteView is NoteViewModel noteViewModel)
            {
                await noteViewModel.PopulateTree(olmFilePath);
            }
        }
        // Expands only the first root node. ContainerFromItem returns null if that item has no
        // realized container yet, and then nothing is expanded.
        if (FolderTree.Items.Count > 0)
        {
            var container = (FolderTree.ContainerFromItem(FolderTree.Items[0]) as TreeViewItem);
            if (container != null)
            {
                container.IsExpanded = true;
            }
        }
    }

    /// <summary>
    /// Empties every view's tree and the mail message list before RefreshTree refills them, which
    /// keeps archives from being listed twice. The saved path is reset here and written again by
    /// RefreshTree.
    /// </summary>
    private async Task ClearTree(MainWindowViewModel mainViewModel)
    {
        if (DataContext is MailViewModel mailViewModel)
        {
            mailViewModel.Nodes.Clear();
            await mailViewModel._settingsService.SaveLastOpenedFilePathAsync(null);
            mailViewModel.FilteredMessages.Clear();
        }
        if (mainViewModel.CalendarView is CalendarViewModel calendarViewModel)
        {
            calendarViewModel.Nodes.Clear();
        }
        if (mainViewModel.ContactView is ContactViewModel contactViewModel)
        {
            contactViewModel.Nodes.Clear();
        }
        if (mainViewModel.TaskView is TaskViewModel taskViewModel)
        {
            taskViewModel.Nodes.Clear();
        }
        if (mainViewModel.NoteView is NoteViewModel noteViewModel)
        {
            noteViewModel.Nodes.Clear();
        }
    }
    #endregion
}
