using System.Diagnostics;
using System.Reflection;
using Aspose.Email;
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using Xunit;

namespace RalmeRex.Tests;

// Mail, search, save and the licence windows (area "mail"), through the windows and view models the program creates.
// They open archives through the program's settings (the last opened file): kept apart from the tests that write settings.
[CollectionDefinition("MailView", DisableParallelization = true)]
public class MailViewCollection;

[Collection("MailView")]
public class MailViewTests
{
    /// <summary>
    /// Headless tests run on the UI thread, so the dispatcher is pumped between checks; without
    /// RunJobs, work posted to that thread never runs and the condition never turns true. The
    /// default limit is 20 s.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, int timeoutMs = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("condition not met");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Recursive because a message box can be owned by a window that is itself owned, such as the
    /// licence window under the main window.
    /// </summary>
    private static IEnumerable<Window> Owned(Window window) =>
        window.OwnedWindows.SelectMany(w => new[] { w }.Concat(Owned(w)));

    /// <summary>
    /// Null while no message box is open, so WaitFor(MessageText != null) waits for one to appear;
    /// the last one is read when several are open.
    /// </summary>
    internal static string? MessageText(Window owner) =>
        Owned(owner).OfType<MessageBox>().LastOrDefault()?.FindControl<TextBlock>("MessageText")?.Text;

    /// <summary>
    /// Raises Click directly on the named button, with no pointer input.
    /// </summary>
    internal static void Click(Control control, string name) =>
        control.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // The main window as App creates it (App itself builds no window in headless).
    internal static MainWindow ShowMainWindow()
    {
        // No archive from an earlier test comes back through MailView's Loaded.
        var settings = App.ServiceProvider!.GetRequiredService<RalmeRex.Services.ISettingsService>();
        // This method is synchronous, so the save is waited for with WaitFor instead of being
        // awaited.
        var clear = settings.SaveLastOpenedFilePathAsync(null!);
        WaitFor(() => clear.IsCompleted);

        var window = new MainWindow { DataContext = App.ServiceProvider!.GetRequiredService<MainWindowViewModel>() };
        window.Show();
        // The licence window opens at start, so its appearance marks the end of start-up.
        WaitFor(() => window.OwnedWindows.OfType<OnlineLicenseWindow>().Any());
        return window;
    }

    internal static async Task<(MainWindow Window, MailView View, MailViewModel Vm)> OpenTestArchiveAsync()
    {
        var window = ShowMainWindow();
        var view = window.GetVisualDescendants().OfType<MailView>().Single();
        var vm = (MailViewModel)view.DataContext!;
        // A new temporary folder on each call, so open archives never share a file.
        var path = OlmTestArchive.Create(Path.Combine(Path.GetTempPath(), "mail-tests-" + Guid.NewGuid().ToString("N")));
        // OpenFile is private and returns a Task. WaitFor pumps the dispatcher until the task is
        // done, and the await then surfaces any exception it threw.
        var open = (Task)typeof(MailView).GetMethod("OpenFile", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [path])!;
        WaitFor(() => open.IsCompleted);
        await open;
        return (window, view, vm);
    }

    [AvaloniaFact]
    public void Start_shows_the_licence_window_and_every_activation_is_refused()
    {
        var main = ShowMainWindow();
        var licence = main.OwnedWindows.OfType<OnlineLicenseWindow>().Single();

        Click(licence, "btnGetDemo");
        WaitFor(() => MessageText(licence) != null);
        Assert.StartsWith("We were unable to activate your demo license: ", MessageText(licence));
        // Closed so that the next WaitFor waits for the next message box, and the Single below
        // finds only one.
        Owned(licence).OfType<MessageBox>().Single().Close();

        licence.FindControl<TextBox>("tbxSerialNumber")!.Text = "AAAA-BBBB-CCCC";
        Click(licence, "btnActivate");
        WaitFor(() => MessageText(licence) != null);
        Assert.StartsWith("We were unable to activate your license: ", MessageText(licence));
        Assert.NotEqual(DialogResult.Ok, licence.Result);
        Owned(licence).OfType<MessageBox>().Single().Close();

        // Closing the licence window without a licence: the program says so and closes.
        licence.Close();
        WaitFor(() => MessageText(main) != null);
        Assert.Equal("This application can't run without valid license.", MessageText(main));
        Owned(main).OfType<MessageBox>().Single().Close();
        WaitFor(() => !main.IsVisible);
    }

    [AvaloniaFact]
    public void Activate_and_offline_windows_refuse_and_the_offline_window_shows_the_hardware_id()
    {
        // Both windows below share this licensing interface.
        var tlli = new TreeksLicensingLibrary2.EasyIntegration.TLLInterface();
        var owner = new Window();
        owner.Show();

        var activate = new ActivateWindow(tlli);
        // Not awaited: the dialog stays open while the test drives it.
        _ = activate.ShowDialog(owner);
        activate.FindControl<TextBox>("tbxSerialNumber")!.Text = "AAAA-BBBB-CCCC";
        Click(activate, "btnActivate");
        WaitFor(() => MessageText(activate) != null);
        Assert.StartsWith("We were unable to activate your license: ", MessageText(activate));
        Assert.NotEqual(DialogResult.Ok, activate.Result);

        var offline = new OfflineLicenseWindow(tlli);
        _ = offline.ShowDialog(owner);
        var hardwareId = offline.FindControl<TextBox>("tbxHardwareID")!;
        // The hardware id is filled in after the window opens, so the test waits for it.
        WaitFor(() => !string.IsNullOrEmpty(hardwareId.Text));
        Assert.Equal(new TreeksLicensingLibrary2.HardwareID().ActualHardwareID(), hardwareId.Text);

        var licenceFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lic");
        File.WriteAllText(licenceFile, "not a licence");
        offline.FindControl<TextBox>("tbxLicenceFilePath")!.Text = licenceFile;
        // The handler is private and is called through reflection, with the file path already
        // typed in.
        typeof(OfflineLicenseWindow).GetMethod("ActivateButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(offline, [offline, new RoutedEventArgs()]);
        WaitFor(() => MessageText(offline) != null);
        Assert.StartsWith("We were unable to activate your license: ", MessageText(offline));
        Assert.NotEqual(DialogResult.Ok, offline.Result);
    }

    [AvaloniaFact]
    public async Task An_archive_shows_its_folders_a_page_of_messages_a_body_and_an_attachment()
    {
        var (main, view, vm) = await OpenTestArchiveAsync();

        // The test archive has a single root node.
        var root = Assert.Single(vm.Nodes);
        var inbox = root.Nodes.Single(n => n.Name == "Inbox");
        // Count is the Inbox's two messages.
        Assert.Equal(2, inbox.Count);
        Assert.Contains(inbox.Nodes, n => n.Name == "Projects");
        Assert.Contains(root.Nodes, n => n.Name == "Sent Items");
        Assert.True(main.GetVisualDescendants().OfType<TabItem>().Skip(1).First().IsVisible); // calendar tab once a file is open

        view.FindControl<TreeView>("FolderTree")!.SelectedItem = inbox;
        // The list mixes group headers with messages, so only MessageInfo items are counted; index
        // 0 is a header.
        WaitFor(() => vm.FilteredMessages.OfType<MessageInfo>().Count() == 2);
        Assert.IsType<GroupHeaderItem>(vm.FilteredMessages[0]);

        // The folder menu (Migrate, Remove) opens on the archive's own node only.
        foreach (var (node, opens) in new[] { (root, true), (inbox, false) })
        {
            // The StackPanel for this node that carries the context menu.
            var item = view.FindControl<TreeView>("FolderTree")!.GetVisualDescendants().OfType<StackPanel>().First(p => p.DataContext == node && p.ContextMenu != null);
            // A context request raised on the panel, as a right-click would raise it.
            item.RaiseEvent(new Avalonia.Input.ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
            Assert.Equal(opens, item.ContextMenu!.IsOpen);
            // Closed so that the next node starts with no menu open.
            item.ContextMenu.Close();
        }

        // Quick filters: Read shows the read mail; Unread after it turns Read off and shows the unread one.
        var toggles = view.GetVisualDescendants().OfType<ToggleButton>().ToList();
        foreach (var (filter, subject) in new[] { ("Read", "Lunch?"), ("Unread", "Quarterly report") })
        {
            var toggle = toggles.Single(t => t.Content as string == filter);
            toggle.IsChecked = true;
            // Setting IsChecked does not run the toggle's command, so the command is run here and
            // waited for.
            var run = ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)toggle.Command!).ExecuteAsync(null);
            WaitFor(() => run.IsCompleted);
            Assert.Equal(subject, Assert.Single(vm.FilteredMessages.OfType<MessageInfo>()).Subject);
        }
        // Turning Unread on has turned Read off.
        Assert.False(vm.IsReadChecked);

        var report = vm.FilteredMessages.OfType<MessageInfo>().Single(m => m.Subject == "Quarterly report");
        view.FindControl<ListBox>("ListView")!.SelectedItem = report;
        // One attachment loaded marks the end of loading the selected message.
        WaitFor(() => vm.Attachments.Count == 1);
        Assert.Same(report, vm.SelectedMessage);
        Assert.Contains("<b>report</b>", vm.SelectedMessage.DisplayBody);
        Assert.Equal("report.txt", vm.Attachments[0].LongFileName);
        Assert.Equal("Revenue: 42\n", System.Text.Encoding.UTF8.GetString(vm.Attachments[0].BinaryData));

        // The demo may not open attachments: the code's own refusal.
        var open = new MenuItem { CommandParameter = vm.Attachments[0] };
        typeof(MailView).GetMethod("OpenAttachment_Click", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [open, new RoutedEventArgs()]);
        WaitFor(() => MessageText(main) != null);
        Assert.Equal("Please purchase a suitable license to use this feature.", MessageText(main));

        // Nor print (the web view's print dialog is for a licensed copy).
        Owned(main).OfType<MessageBox>().Single().Close();
        typeof(MailView).GetMethod("PrintMessage_Click", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [null, new RoutedEventArgs()]);
        WaitFor(() => MessageText(main) != null);
        Assert.Equal("Please purchase a suitable license to use this feature.", MessageText(main));
    }

    [AvaloniaFact]
    public async Task Search_over_the_ticked_folders_finds_two_and_then_none()
    {
        var (_, _, vm) = await OpenTestArchiveAsync();
        // Every folder is ticked, because the search covers only ticked folders.
        void Tick(TreeNode node) { node.IsChecked = true; foreach (var child in node.Nodes) Tick(child); }
        foreach (var node in vm.Nodes) Tick(node);

        var search = new SearchMailViewModel(vm.Nodes) { Subject = "lunch" };
        var run = search.SearchCommand();
        WaitFor(() => run.IsCompleted);
        await run;
        // The lower-case "lunch" matches both "Lunch?" and "Re: Lunch?", so the match ignores case
        // and finds the word within a subject.
        Assert.Equal(new[] { "Lunch?", "Re: Lunch?" }, search.FilteredMessages.Select(m => m.Subject).OrderBy(s => s));
        Assert.Equal("2 Messages Found.", search.ItemsCount);

        // A double-click on a hit opens it in the preview window.
        var window = new SearchMailWindow();
        window.Show();
        // The DataContext is set after Show, so the window binds to it after it is already on
        // screen.
        window.DataContext = search;
        var grid = window.GetVisualDescendants().OfType<DataGrid>().Single();
        // The tapped element carries the hit as its DataContext, as a cell's text would.
        var hit = new TextBlock { DataContext = search.FilteredMessages.Single(m => m.Subject == "Lunch?") };
        typeof(SearchMailWindow).GetMethod("DataGrid_DoubleTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, [grid, new Avalonia.Input.TappedEventArgs(Avalonia.Input.InputElement.DoubleTappedEvent, null!) { Source = hit }]);
        WaitFor(() => window.OwnedWindows.OfType<MessagePreviewWindow>().Any());
        var preview = window.OwnedWindows.OfType<MessagePreviewWindow>().Single();
        var source = preview.FindControl<NativeWebView>("MailViewer")!.Source!.OriginalString;
        // The viewer's Source is a data URI; the 7 characters of "base64," are skipped and the
        // rest is decoded into the HTML.
        var html = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(source[(source.IndexOf("base64,") + 7)..]));
        Assert.Contains("Shall we meet at noon?", html);
        preview.Close();
        window.Close();

        // Neither lunch message has an attachment, so this filter leaves no hits.
        search.IsHasAttachmentChecked = true;
        run = search.SearchCommand();
        WaitFor(() => run.IsCompleted);
        await run;
        Assert.Empty(search.FilteredMessages);

        search.ClearFilterCommand();
        Assert.False(search.IsHasAttachmentChecked);
        Assert.Equal(string.Empty, search.Subject);
    }

    [AvaloniaFact]
    public async Task A_message_saved_in_each_format_reads_back()
    {
        var (_, _, vm) = await OpenTestArchiveAsync();
        var inbox = vm.Nodes[0].Nodes.Single(n => n.Name == "Inbox");
        var olm = new Aspose.Email.Storage.Olm.OlmStorage(inbox.File);
        // The first Inbox message is "Quarterly report", as the subject checks below rely on.
        var entryId = olm.GetFolder(inbox.EntryIdString).EnumerateMessages().First().EntryId;
        var mapiMessage = await OLMHelper.FetchMessageAsync(inbox.File, entryId);
        var msg = mapiMessage.ToMailMessage(new MailConversionOptions { ConvertAsTnef = false });

        var eml = new MemoryStream();
        msg.Save(eml, SaveOptions.DefaultEml);
        // Rewound, because Save leaves the stream at its end.
        eml.Position = 0;
        Assert.Equal("Quarterly report", MimeKit.MimeMessage.Load(eml).Subject);

        // MSG from the preview window's Save, named in the save dialog (Avalonia's managed one in the tests).
        var preview = new MessagePreviewWindow { DataContext = new MessagePreviewViewModel(mapiMessage, await MessageInfo.FromMapiMessageAsync(mapiMessage, entryId)) };
        preview.Show();
        typeof(MessagePreviewWindow).GetMethod("SaveMessage_Click", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(preview, [new MenuItem { CommandParameter = mapiMessage }, new RoutedEventArgs()]);
        WaitFor(() => preview.OwnedWindows.Any());
        // The save dialog opens as a window owned by the preview; its view model stands in for the
        // user.
        var dialog = (Avalonia.Dialogs.Internal.ManagedFileChooserViewModel)preview.OwnedWindows.Single().DataContext!;
        var folder = Directory.CreateTempSubdirectory().FullName;
        dialog.Navigate(folder);
        dialog.SelectedFilter = dialog.Filters.Single(f => f.Name == "MSG Format");
        dialog.FileName = "report.msg";
        dialog.Ok();
        var msgFile = Path.Combine(folder, "report.msg");
        // Null while the file is missing or still being written, so WaitFor keeps trying.
        string? MsgSubject() { try { using var read = new MsgReader.Outlook.Storage.Message(msgFile); return read.Subject; } catch (Exception) { return null; } }
        WaitFor(() => MsgSubject() == "Quarterly report");
        // MSG is an OLE compound file, and these four bytes are that format's signature.
        Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, File.ReadAllBytes(msgFile)[..4]);
        preview.Close();

        var emlx = new MemoryStream();
        msg.Save(emlx, SaveOptions.DefaultEmlx); // the byte count on the first line, then the message
        var emlxText = System.Text.Encoding.UTF8.GetString(emlx.ToArray());
        // Everything after the first newline is the MIME message itself.
        Assert.Equal("Quarterly report", MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(emlxText[(emlxText.IndexOf('\n') + 1)..]))).Subject);

        // The OFT file is written next to the MSG, in the same temporary folder.
        var oftFile = Path.ChangeExtension(msgFile, ".oft");
        using (var stream = File.Create(oftFile))
            msg.Save(stream, SaveOptions.DefaultOft);
        using (var read = new MsgReader.Outlook.Storage.Message(oftFile))
            Assert.Equal("Quarterly report", read.Subject);

        var html = new MemoryStream();
        msg.Save(html, new HtmlSaveOptions { HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.WriteCompleteEmailAddress });
        var htmlText = System.Text.Encoding.UTF8.GetString(html.ToArray());
        Assert.Contains("Quarterly report", htmlText);
        Assert.Contains("alice@example.com", htmlText);

        var mht = new MemoryStream();
        msg.Save(mht, new MhtSaveOptions { MhtFormatOptions = MhtFormatOptions.WriteHeader, SaveAttachments = true });
        mht.Position = 0;
        // The MHT holds an HTML part, which is where the header and body are written.
        Assert.Contains(MimeKit.MimeMessage.Load(mht).BodyParts, part => part.ContentType.MediaSubtype == "html");

        var pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        await PdfHelper.SaveAsPdfAsync(mapiMessage, pdf, renderCidImages: true, renderExternalImages: true);
        // Every PDF file starts with "%PDF".
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
    }

    [AvaloniaFact]
    public void About_opens_from_the_mail_view_and_closing_asks_first()
    {
        var main = ShowMainWindow();
        var view = main.GetVisualDescendants().OfType<MailView>().Single();
        typeof(MailView).GetMethod("AboutButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [view, new RoutedEventArgs()]);
        WaitFor(() => main.OwnedWindows.OfType<AboutWindow>().Any());
        main.OwnedWindows.OfType<AboutWindow>().Single().Close();

        // The first close only asks; Cancel must leave the window open.
        main.Close();
        WaitFor(() => MessageText(main) != null);
        Assert.Equal("Are you sure you want to close this application?", MessageText(main));
        var question = Owned(main).OfType<MessageBox>().Single();
        question.FindControl<Button>("CancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WaitFor(() => !question.IsVisible);
        Assert.True(main.IsVisible);

        main.Close();
        WaitFor(() => MessageText(main) != null);
        // OK on the same question closes the program.
        Owned(main).OfType<MessageBox>().Single().FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WaitFor(() => !main.IsVisible);
    }

    [AvaloniaFact]
    public async Task Folders_named_in_the_blocked_list_stay_out_of_the_mail_tree_and_others_stay_in()
    {
        var path = OlmTestArchive.Create(Path.Combine(Path.GetTempPath(), "mail-tests-" + Guid.NewGuid().ToString("N")));
        // The archive is a zip: two extra folders are added, each holding a copy of an Inbox
        // message so that neither is empty.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        {
            const string messages = "Accounts/tester@example.com/com.microsoft.__Messages/";
            string xml;
            using (var reader = new StreamReader(zip.GetEntry(messages + "Inbox/message_00001.xml")!.Open()))
                xml = reader.ReadToEnd();
            // One of these names is on the blocked list and the other is not.
            foreach (var folder in new[] { "Sync Issues (This computer only)", "Feeds" })
                using (var writer = new StreamWriter(zip.CreateEntry(messages + folder + "/message_00000.xml").Open()))
                    writer.Write(xml);
        }

        var folders = await App.ServiceProvider!.GetRequiredService<RalmeRex.Services.IOLMDataService>().GetEmailFoldersAsync(path);
        var names = folders.Select(f => f.Name).ToList();
        Assert.Contains("Inbox", names);
        Assert.Contains("Feeds", names);
        Assert.DoesNotContain("Sync Issues (This computer only)", names);
    }
}
