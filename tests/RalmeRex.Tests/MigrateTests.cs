/*
 * Runs the migration feature end to end against the server that StandInServer provides: archives
 * made by OlmTestArchive are loaded into ExportWindowViewModel trees, ticked, handed to
 * ExportProgressViewModel with the server's tenant, client and secret, and run in a ProgressWindow
 * whose Closed event ends the wait. Other tests drive the real window handlers through reflection
 * (Click) and poll for their asynchronous results with Until or MailViewTests.WaitFor. The mailbox
 * listing from ListAsync is the evidence of what landed, so several assertions compare counts
 * taken before and after a run. The class takes the server fixture from the "StandIn" collection,
 * so its tests share one server and the same mailboxes.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using Xunit;

namespace RalmeRex.Tests;

// Migration to Office 365 against the Office 365 stand-in, started behind the licence check
// the way ExportWindow does: its view model builds the tree, ExportProgressViewModel carries the choices and
// the connection, and ProgressWindow runs the job.
[Collection("StandIn")]
public class MigrateTests(StandInServer server)
{
    private static ExportProgressViewModel Prepare(MailboxType mailbox, string target, bool incremental, string? folder = null)
    {
        // With no folder given, each call gets its own new temp directory, so runs do not share
        // archives or output.
        folder ??= Path.Combine(Path.GetTempPath(), "migrate-" + Guid.NewGuid().ToString("N"));
        // An existing test.olm in the given folder is reused rather than rebuilt, which lets a
        // caller edit the archive first, as the demo test does.
        var olm = File.Exists(Path.Combine(folder, "test.olm")) ? Path.Combine(folder, "test.olm") : OlmTestArchive.Create(folder);
        var nodes = new ExportWindowViewModel(new ObservableCollection<string> { olm }).Nodes;
        CheckAll(nodes); // the user ticks the folders in ExportWindow's tree
        var vm = new ExportProgressViewModel(nodes, folder, mailbox, incremental, "", false,
            true, true, true, true, true, null, null)
        {
            TargetMailbox = target,
            UserEmail = StandInServer.Admin,
            TenantId = StandInServer.TenantId,
            ClientId = StandInServer.ClientId,
            ClientSecret = StandInServer.ClientSecret,
            Server = "outlook.office365.com",
        };
        return vm;
    }

    /// <summary>
    /// Depth first: a node is ticked before its children, and a node with an empty Nodes collection
    /// ends that branch.
    /// </summary>
    private static void CheckAll(IEnumerable<RalmeRex.Models.TreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            node.IsChecked = true;
            CheckAll(node.Nodes);
        }
    }

    /// <summary>
    /// Task.WhenAny returns whichever finishes first, the Closed signal or a 90-second delay, so a
    /// run that never closes its window fails the assertion instead of hanging the test. The closed
    /// window is still returned so that callers can read Result and Error.
    /// </summary>
    private static async Task<ProgressWindow> RunAsync(ExportProgressViewModel vm)
    {
        var window = new ProgressWindow { DataContext = vm };
        var closed = new TaskCompletionSource();
        // TrySetResult does not throw if Closed is raised more than once.
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        var finished = await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(90)));
        Assert.True(finished == closed.Task, "the migration did not finish");
        return window;
    }

    [AvaloniaFact]
    public async Task Connection_check_accepts_a_known_mailbox_and_group_and_refuses_unknown_ones()
    {
        // One Graph client serves all four checks; known addresses must pass and unknown ones must
        // be refused.
        var graph = GraphOfficeHelper.CreateGraphClient(StandInServer.ClientId, StandInServer.TenantId, StandInServer.ClientSecret);
        Assert.True(await GraphOfficeHelper.ValidateCredentialsAsync(graph, StandInServer.Adele));
        Assert.False(await GraphOfficeHelper.ValidateCredentialsAsync(graph, "nobody@contoso.onmicrosoft.com"));
        Assert.True(await GraphOfficeHelper.IsGroupAddressValid(graph, StandInServer.Group));
        Assert.False(await GraphOfficeHelper.IsGroupAddressValid(graph, "nogroup@contoso.onmicrosoft.com"));
    }

    // MailView opens ExportWindow (its Migrate button, or the archive node's menu); the user ticks the folders and item types,
    // clicks Next, signs in (automatic app registration), names the target mailbox; ProgressWindow runs; ExportWindow says how it went.
    private static string MigrateFromMailView(MainWindow main, Action migrate, string target, bool mailOnly, bool incremental)
    {
        migrate();
        // Single below fails if two ExportWindows are open, so every call closes its window before
        // returning.
        MailViewTests.WaitFor(() => main.OwnedWindows.OfType<ExportWindow>().Any());
        var export = main.OwnedWindows.OfType<ExportWindow>().Single();
        var vm = (ExportWindowViewModel)export.DataContext!;
        CheckAll(vm.Nodes);
        // A fresh temp directory per run keeps one run's output away from the next.
        vm.DestinationPath = Directory.CreateTempSubdirectory().FullName;
        vm.IsIncrementalChecked = incremental;
        // Emails is not set here, so it keeps the view model's own value; mailOnly false ticks
        // contacts, calendar, tasks and notes as well.
        vm.IsContact = vm.IsCalendar = vm.IsTask = vm.IsNote = !mailOnly;
        Click(export, "NextButton_Click", export);

        MailViewTests.WaitFor(() => export.OwnedWindows.OfType<RalmeRex.Views.MicrosoftLoginWindow>().Any());
        var login = export.OwnedWindows.OfType<RalmeRex.Views.MicrosoftLoginWindow>().Single();
        var loginVm = (ServerLoginWindowViewModel)login.DataContext!;
        Click(login, "LoginButton_Click", login);
        // The target mailbox is set only after sign-in has finished.
        MailViewTests.WaitFor(() => loginVm.IsLoggedIn);
        loginVm.TargetMailbox = target;
        Click(login, "StartMigrationButton_Click", login);

        // A long wait of 90000, because the whole migration runs before ExportWindow shows its
        // message.
        MailViewTests.WaitFor(() => MailViewTests.MessageText(export) != null, 90000);
        var said = MailViewTests.MessageText(export)!;
        export.Close();
        return said;
    }

    [AvaloniaFact]
    public async Task Migrate_from_the_mail_view_lands_only_the_ticked_types_and_an_incremental_run_from_the_menu_adds_the_rest_once()
    {
        var (main, view, mail) = await MailViewTests.OpenTestArchiveAsync();
        const string success = "Your data has been migrated successfully to your Microsoft account, Please check log file for more details.";
        string[] mails = ["Quarterly report", "Lunch?", "Project kickoff", "Re: Lunch?"], others = ["Dana Miller", "Team meeting", "Holiday", "Send invoices", "Wi-Fi password"];
        // How often each item stands in Adele's mailbox (other tests migrate there too: the runs here are told by what they add).
        async Task<int[]> Counts()
        {
            var listing = await server.ListAsync(StandInServer.Adele);
            return mails.Concat(others).Select(subject => System.Text.RegularExpressions.Regex.Matches(listing,
                @" via \w+: " + System.Text.RegularExpressions.Regex.Escape(subject) + @"(  \[|$)", System.Text.RegularExpressions.RegexOptions.Multiline).Count).ToArray();
        }
        // A baseline is needed because the same mailbox keeps items from earlier runs.
        var before = await Counts();

        // Only Emails ticked: each mail lands, no contact, event, task or note.
        Assert.Equal(success, MigrateFromMailView(main, () => Click(view, "ExportButton_Click", view), StandInServer.Adele, mailOnly: true, incremental: false));
        var afterMail = await Counts();
        // For example, a baseline of [1,1,1,1,0,0,0,0,0] must become [2,2,2,2,0,0,0,0,0]: each
        // mail once more, the other types unchanged.
        Assert.Equal(before.Select((n, i) => i < mails.Length ? n + 1 : n), afterMail);
        Assert.Contains("Quarterly report  [attachments: report.txt", await server.ListAsync(StandInServer.Adele));
        Assert.True(Directory.Exists(IncrementalHelper.HistoryRoot));

        // The archive node's menu "Migrate", every type, incremental: the rest lands once, the mail is not sent again.
        var archiveNode = new Avalonia.Controls.MenuItem { DataContext = mail.Nodes[0] };
        Assert.Equal(success, MigrateFromMailView(main, () => Click(view, "ExportMenuItem_Click", archiveNode), StandInServer.Adele, mailOnly: false, incremental: true));
        // The reverse of the first check: the mail counts stay the same, because the incremental
        // run skips what was already sent, and each other item is added once.
        Assert.Equal(afterMail.Select((n, i) => i < mails.Length ? n : n + 1), await Counts());
    }

    [AvaloniaFact]
    public async Task Archive_mailbox_run_goes_through_EWS()
    {
        var vm = Prepare(MailboxType.Archive, StandInServer.Admin, false);
        var window = await RunAsync(vm);
        Assert.Equal(DialogResult.Ok, window.Result);

        var listing = await server.ListAsync(StandInServer.Admin);
        // The archive receives every item through EwsUploader.UploadMailAsync, each as MIME (attachments inside).
        foreach (var expected in new[] { "In-Place Archive", "Projects", "Quarterly report", "Lunch?", "Project kickoff",
                     "Re: Lunch?", "Dana Miller", "Team meeting", "Holiday", "Send invoices", "Wi-Fi password" })
            Assert.Contains(expected, listing);
        // At least one .eml file under a path containing the admin address must hold "report.txt",
        // which shows the attachment travelled inside the MIME.
        Assert.Contains(Directory.EnumerateFiles(server.DataFolder, "*.eml", SearchOption.AllDirectories).Where(f => f.Contains(StandInServer.Admin)),
            eml => File.ReadAllText(eml).Contains("report.txt"));

        // A user without an In-Place Archive: the window that says so, then the run ends in the error, not in "Success".
        window = new ProgressWindow { DataContext = Prepare(MailboxType.Archive, StandInServer.Lee, false) };
        window.Show();
        MailViewTests.WaitFor(() => window.OwnedWindows.OfType<InPlaceArchiveWindow>().Any(), 60000);
        window.OwnedWindows.OfType<InPlaceArchiveWindow>().Single().Close();
        MailViewTests.WaitFor(() => !window.IsVisible);
        Assert.Equal(DialogResult.Error, window.Result);
        Assert.Equal("In-Place Archive not found for the user.", window.Error);

        // A server that refuses every write: the first folder is not created, and the run ends in the error, not in "Success".
        var (refusing, _) = await StandInServer.StartAsync(Path.Combine(Path.GetTempPath(), "o365-refusing-" + Guid.NewGuid().ToString("N")), throttleEvery: 1);
        try
        {
            window = await RunAsync(Prepare(MailboxType.Archive, StandInServer.Admin, false));
        }
        finally
        {
            // Done in finally so it happens even if RunAsync fails: the extra server's process
            // tree is killed and the environment variable is pointed back at the shared server's
            // BaseUrl, so later tests do not call the killed one.
            refusing.Kill(entireProcessTree: true);
            Environment.SetEnvironmentVariable("NORDELIX_MICROSOFT_URL", server.BaseUrl);
        }
        Assert.Equal(DialogResult.Error, window.Result);
    }

    [AvaloniaFact]
    public async Task Demo_run_migrates_at_most_20_items_of_a_folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "migrate-" + Guid.NewGuid().ToString("N"));
        var olm = OlmTestArchive.Create(folder);
        // Update mode allows reading an entry and creating new ones in one open archive.
        using (var zip = System.IO.Compression.ZipFile.Open(olm, System.IO.Compression.ZipArchiveMode.Update))
        {
            var inbox = "Accounts/tester@example.com/com.microsoft.__Messages/Inbox/";
            string xml;
            using (var reader = new StreamReader(zip.GetEntry(inbox + "message_00001.xml")!.Open()))
                xml = reader.ReadToEnd();
            // Writes 23 copies of the first message's XML as message_00002.xml to
            // message_00024.xml, so the Inbox holds more items than the demo cap of 20.
            for (int i = 2; i < 25; i++)
                using (var writer = new StreamWriter(zip.CreateEntry($"{inbox}message_{i:00000}.xml").Open()))
                    writer.Write(xml);
        }
        var vm = Prepare(MailboxType.Primary, StandInServer.Lee, false, folder);
        foreach (var root in vm.Nodes)
            foreach (var node in root.Nodes)
                node.IsChecked = node.Name == "Inbox";

        // Reset in finally so that a failing run does not leave later tests in demo mode.
        App.IsDemo = true; // a demo licence, as MainWindow sets it
        try { await RunAsync(vm); }
        finally { App.IsDemo = false; }

        Assert.Contains("[Inbox] 20 item(s)", await server.ListAsync(StandInServer.Lee));
    }

    [AvaloniaFact]
    public async Task Picked_messages_land_in_the_named_folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "migrate-" + Guid.NewGuid().ToString("N"));
        // The using declaration disposes the storage at the end of the test.
        using var storage = new Aspose.Email.Storage.Olm.OlmStorage(OlmTestArchive.Create(folder));
        var picked = storage.GetFolder("Inbox", true).EnumerateMapiMessages().ToList();
        // The list-based constructor takes the messages themselves and the name of the folder they
        // go to; unlike Prepare, no UserEmail is set.
        var vm = new ExportProgressViewModel(picked, folder, MailboxType.Primary, "Picked")
        {
            TargetMailbox = StandInServer.Lee,
            TenantId = StandInServer.TenantId,
            ClientId = StandInServer.ClientId,
            ClientSecret = StandInServer.ClientSecret,
        };

        var window = await RunAsync(vm);

        Assert.Equal(DialogResult.Ok, window.Result);
        Assert.Contains("[Picked] 2 item(s)", await server.ListAsync(StandInServer.Lee));
    }

    // Manual tenant/client/secret in MicrosoftLoginWindow is checked against the tenant and saved (app.db + credential
    // store); a wrong secret is refused by the sign-in and saves nothing; a saved connection is used again from the list,
    // and deleted from it.
    [AvaloniaFact]
    public async Task Connection_is_validated_saved_used_and_deleted()
    {
        var secret = StandInServer.ClientSecret;
        // Forty characters that differ from the real secret, so the sign-in must fail.
        var wrong = new string('s', 40);
        var window = new RalmeRex.Views.MicrosoftLoginWindow();
        window.Show();
        var vm = (ServerLoginWindowViewModel)window.DataContext!;
        window.FindControl<Avalonia.Controls.RadioButton>("ManualLoginRadio")!.IsChecked = true;
        // Setting IsChecked in code does not run the window's handler here, so the handler is
        // called directly.
        Click(window, "LoginMode_Checked", window.FindControl<Avalonia.Controls.RadioButton>("ManualLoginRadio")!);
        window.FindControl<Avalonia.Controls.TextBox>("EmailTxt")!.Text = StandInServer.Admin;
        window.FindControl<Avalonia.Controls.TextBox>("TenantTxt")!.Text = StandInServer.TenantId;
        window.FindControl<Avalonia.Controls.TextBox>("ClientTxt")!.Text = StandInServer.ClientId;
        window.FindControl<Avalonia.Controls.TextBox>("ClientSecretTxt")!.Text = wrong;
        Click(window, "LoginButton_Click", window.FindControl<Avalonia.Controls.Button>("LoginButton")!);
        var status = window.FindControl<Avalonia.Controls.TextBlock>("StatusText")!;
        await Until(() => status.Text?.StartsWith("ClientSecretCredential authentication failed") == true);
        Assert.False(vm.IsLoggedIn);
        var settings = new RalmeRex.Services.SettingsService();
        // Shows that a failed sign-in stored nothing with the wrong secret.
        Assert.DoesNotContain(await settings.GetSavedCredentialsListAsync(), c => c.ClientSecret == wrong);

        window.FindControl<Avalonia.Controls.TextBox>("ClientSecretTxt")!.Text = secret;
        Click(window, "LoginButton_Click", window.FindControl<Avalonia.Controls.Button>("LoginButton")!);
        await Until(() => vm.IsLoggedIn);
        window.Close();

        // Single fails if the saved list has no match or more than one match for this client and
        // user.
        var saved = (await settings.GetSavedCredentialsListAsync()).Single(c => c.ClientId == StandInServer.ClientId && c.Username == StandInServer.Admin);
        Assert.Equal(secret, saved.ClientSecret);

        var again = new RalmeRex.Views.MicrosoftLoginWindow();
        again.Show();
        var againVm = (ServerLoginWindowViewModel)again.DataContext!;
        // A throwaway button carries the saved entry as DataContext, which is where the handler
        // looks for it.
        Click(again, "UseSavedCredentialsItem_Click", new Avalonia.Controls.Button { DataContext = saved });
        await Until(() => againVm.IsLoggedIn);
        Assert.Equal(secret, again.Credentials!.ClientSecret);

        Click(again, "DeleteSavedCredentialsItem_Click", new Avalonia.Controls.Button { DataContext = saved });
        // The async overload reads the list again on every poll.
        await Until(async () => !(await settings.GetSavedCredentialsListAsync()).Any(c => c.Id == saved.Id));
        // Deleting must clear the credential store entry as well, not only the list.
        Assert.False(CredentialManagerHelper.TryGetCredential(saved.Id, out _, out _));
        again.Close();
    }

    [AvaloniaFact]
    public async Task Automatic_app_registration_returns_a_tenant_app_and_secret()
    {
        // Registration uses whatever account the server hands out, so only the tenant is compared
        // exactly; the other fields must simply be non-blank.
        var result = await new AzureAppRegistrationHelper().RegisterOrRetrieveAppAsync();

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(StandInServer.TenantId, result.TenantId);
        Assert.False(string.IsNullOrWhiteSpace(result.ClientId));
        Assert.False(string.IsNullOrWhiteSpace(result.UserEmail));
    }

    /// <summary>
    /// Finds a non-public instance handler by name and calls it with the given sender and a new
    /// RoutedEventArgs. A renamed handler makes GetMethod return null, and the call then throws; an
    /// exception inside the handler arrives wrapped in TargetInvocationException.
    /// </summary>
    private static void Click(object window, string handler, object sender) =>
        window.GetType().GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(window, [sender, new Avalonia.Interactivity.RoutedEventArgs()]);

    /// <summary>
    /// Wraps a synchronous check so that both overloads share one loop.
    /// </summary>
    private static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    private static async Task Until(Func<Task<bool>> done)
    {
        // At most 200 checks, 50 ms apart, which is about 10 seconds plus the time the checks
        // take.
        for (int i = 0; i < 200 && !await done(); i++)
            await Task.Delay(50);
        // One last check is asserted, so a condition that never becomes true fails the test
        // instead of letting it carry on.
        Assert.True(await done());
    }
}
