using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using Xunit;

namespace RalmeRex.Tests;

// Bulk migration from a CSV and the migration history, begun behind the licence check: the licensing
// stand-in refuses, so the program runs as a demo (App.IsDemo), and the tests make the windows' view models themselves.
[Collection("StandIn")]
public class BulkMigrationTests(StandInServer server)
{
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bulk-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // A test archive under its own name (the log of each row is named after its archive).
    private static string Archive(string folder, string name)
    {
        var path = Path.Combine(folder, name + ".olm");
        File.Move(OlmTestArchive.Create(Path.Combine(folder, name)), path);
        return path;
    }

    // What BulkMigrationWindow ("Browse CSV file", Next), BulkMicrosoftLoginWindow and BulkProgressWindow do with a CSV.
    private static async Task<(BulkMigrationViewModel Rows, BulkProgressViewModel Progress)> RunCsvAsync(
        string csv, string logFolder, MailboxType type, string subFolder, Credentials? credentials = null, bool mailOnly = false, int? maxConcurrency = null)
    {
        App.IsDemo = true;
        var rows = new BulkMigrationViewModel { DestinationPath = logFolder };
        await rows.LoadCsvAsync(csv);
        credentials ??= new Credentials(0, "outlook.office365.com", StandInServer.Admin, StandInServer.TenantId, StandInServer.ClientId, StandInServer.ClientSecret);
        foreach (var row in rows.CsvLines)
        {
            row.IsChecked = true;
            row.SelectedMailboxType = type;
            row.SubFolderName = subFolder;
            row.Server = credentials.Server;
            row.IsContact = row.IsCalendar = row.IsTask = row.IsNote = !mailOnly;
            rows.BulkMigrationList.Add(row);
        }

        var progress = new BulkProgressViewModel(credentials, rows.BulkMigrationList, rows.DestinationPath);
        var owner = new Window();
        owner.Show();
        var window = new BulkProgressWindow { DataContext = progress };
        window.MaxConcurrency = maxConcurrency ?? window.MaxConcurrency;
        try
        {
            _ = window.ShowDialog(owner);
            // it says it is ready when it opens: OK, then Start, and the demo notice's "continue"
            MailViewTests.WaitFor(() => MailViewTests.MessageText(window) != null);
            Assert.Equal("Ready to start Bulk Migration! Click Start button to start the migration.", MailViewTests.MessageText(window));
            MailViewTests.Click(window.OwnedWindows.OfType<Views.MessageBox>().Single(), "OkButton");
            window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is StackPanel { Children: [_, TextBlock { Text: "Start" }] })
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            MailViewTests.WaitFor(() => window.OwnedWindows.OfType<Views.DemoNotificationWindow>().Any());
            MailViewTests.Click(window.OwnedWindows.OfType<Views.DemoNotificationWindow>().Single(), "ContinueDemoButton");
            MailViewTests.WaitFor(() => window.Result == DialogResult.Ok, 90000);
        }
        finally { App.IsDemo = false; owner.Close(); }
        return (rows, progress);
    }

    // The stand-in's listing of folder `name` and all below it.
    private static string Under(string listing, string name)
    {
        var lines = listing.Split('\n');
        var start = Array.FindIndex(lines, l => l.TrimStart().StartsWith($"[{name}]"));
        if (start < 0)
            return "";
        static int Indent(string l) => l.Length - l.TrimStart().Length;
        return string.Join('\n', lines.Skip(start + 1).TakeWhile(l => Indent(l) > Indent(lines[start])));
    }

    [AvaloniaFact]
    public async Task A_csv_of_two_rows_puts_each_archive_in_its_own_mailbox()
    {
        var folder = NewFolder();
        var sub = "Bulk " + Guid.NewGuid().ToString("N")[..8];
        var csv = Path.Combine(folder, "mapping.csv");
        File.WriteAllLines(csv, ["OLM File Path,Username",
            $"{Archive(folder, "alpha")},{StandInServer.Admin}", $"{Archive(folder, "beta")},{StandInServer.Adele}"]);

        var (rows, progress) = await RunCsvAsync(csv, folder, MailboxType.Primary, sub);

        Assert.Equal(2, rows.CsvLines.Count);
        Assert.Equal(2, progress.ProcessedFiles.Count);
        Assert.All(progress.ProcessedFiles, f => Assert.Equal(Status.Completed, f.Status));
        Assert.All(progress.ProcessedFiles, f => Assert.Contains("Migration completed.", File.ReadAllText(f.LogPath)));
        foreach (var mailbox in new[] { StandInServer.Admin, StandInServer.Adele })
        {
            var listing = await server.ListAsync(mailbox);
            var landed = Under(listing, sub);
            Assert.Contains("Quarterly report", landed);
            Assert.Contains("Project kickoff", landed);
            Assert.Contains("contact via graph: Dana Miller", Under(listing, "Contacts")); // the archive's "Address Book"
        }
    }

    [AvaloniaFact]
    public async Task Rows_past_the_concurrency_limit_are_done_before_the_window_says_it_is()
    {
        var folder = NewFolder();
        var csv = Path.Combine(folder, "mapping.csv");
        File.WriteAllLines(csv, [$"{Archive(folder, "iota")},{StandInServer.Admin}", $"{Archive(folder, "kappa")},{StandInServer.Adele}"]);

        // one at a time: the second row is queued when the first is done
        var (_, progress) = await RunCsvAsync(csv, folder, MailboxType.Primary, "Bulk " + Guid.NewGuid().ToString("N")[..8], mailOnly: true, maxConcurrency: 1);

        Assert.Equal(2, progress.ProcessedFiles.Count);
        Assert.All(progress.ProcessedFiles, f => Assert.Equal(Status.Completed, f.Status));
    }

    [AvaloniaFact]
    public async Task A_group_row_puts_contacts_events_tasks_and_notes_in_the_group_mailbox()
    {
        var folder = NewFolder();
        var csv = Path.Combine(folder, "mapping.csv");
        File.WriteAllLines(csv, [$"{Archive(folder, "eta")},{StandInServer.Group}"]);

        var (_, progress) = await RunCsvAsync(csv, folder, MailboxType.Group, "Bulk " + Guid.NewGuid().ToString("N")[..8]);

        Assert.Equal(Status.Completed, Assert.Single(progress.ProcessedFiles).Status);
        var listing = await server.ListAsync(StandInServer.Group);
        foreach (var (kind, subject) in new[] { ("Contacts", "Dana Miller"), ("Calendar", "Team meeting"), ("Tasks", "Send invoices"), ("Notes", "Wi-Fi password") })
            Assert.Contains(subject, Under(listing, kind));

        // the history counts every type the run took: 4 mails, a contact, 2 events, a task and a note
        var history = (HistoryWindowViewModel)new HistoryWindow().DataContext!;
        await history.LoadHistoryData();
        Assert.Equal(9, history.HistoryCollection.Single(h => h.OstFileName == "eta.olm").TotalItems);
    }

    [AvaloniaFact]
    public async Task A_row_naming_an_unknown_mailbox_fails_and_the_other_row_still_runs()
    {
        var folder = NewFolder();
        var sub = "Bulk " + Guid.NewGuid().ToString("N")[..8];
        const string unknown = "nobody@contoso.onmicrosoft.com";
        var csv = Path.Combine(folder, "mapping.csv");
        File.WriteAllLines(csv, [$"{Archive(folder, "gamma")},{unknown}", $"{Archive(folder, "delta")},{StandInServer.Adele}"]);

        var (rows, progress) = await RunCsvAsync(csv, folder, MailboxType.Archive, sub);

        // The window's own check before the run marks the row too.
        var graph = Helpers.BulkGraphOfficeHelper.CreateGraphClient(StandInServer.ClientId, StandInServer.TenantId, StandInServer.ClientSecret);
        var check = await new BulkMigrationInfo { PstFilePath = rows.CsvLines[0].PstFilePath, UserName = unknown }.IsValidAsync(graph);
        Assert.False(check.Success);

        var failed = Assert.Single(progress.ProcessedFiles, f => f.FileName == "gamma.olm");
        Assert.Equal(Status.Failed, failed.Status);
        Assert.NotEmpty(failed.Error);
        Assert.Equal(Status.Completed, Assert.Single(progress.ProcessedFiles, f => f.FileName == "delta.olm").Status);
        Assert.Contains("Quarterly report", Under(await server.ListAsync(StandInServer.Adele), sub));
    }

    [AvaloniaFact]
    public async Task The_history_lists_both_runs_with_their_counts_retries_the_failed_items_and_deletes_a_run()
    {
        var folder = NewFolder();
        var data = Path.Combine(folder, "o365");
        var sub = "Bulk " + Guid.NewGuid().ToString("N")[..8];
        var csv = Path.Combine(folder, "mapping.csv");
        File.WriteAllLines(csv, [$"{Archive(folder, "epsilon")},{StandInServer.Admin}", $"{Archive(folder, "zeta")},{StandInServer.Adele}"]);
        // Saved as the login window saves it, so that the history's retry finds the secret again.
        var credentials = new Credentials(0, "outlook.office365.com", StandInServer.Admin, StandInServer.TenantId, StandInServer.ClientId, StandInServer.ClientSecret);
        credentials.Id = await new SettingsService().SaveCredentialsAsync(credentials);

        // Five more mails in Inbox\Projects, so that its batch meets the refused writes.
        foreach (var archive in new[] { "epsilon", "zeta" })
        {
            using var zip = ZipFile.Open(Path.Combine(folder, archive + ".olm"), ZipArchiveMode.Update);
            var mail = zip.GetEntry("Accounts/tester@example.com/com.microsoft.__Messages/Inbox/Projects/message_00000.xml")!;
            string xml;
            using (var reader = new StreamReader(mail.Open()))
                xml = reader.ReadToEnd();
            for (int i = 1; i <= 5; i++)
            {
                using var writer = new StreamWriter(zip.CreateEntry(mail.FullName.Replace("00000", $"0000{i}")).Open());
                writer.Write(xml);
            }
        }

        var (throttled, _) = await StandInServer.StartAsync(data, throttleEvery: 2);
        BulkProgressViewModel progress;
        try
        {
            (_, progress) = await RunCsvAsync(csv, folder, MailboxType.Primary, sub, credentials, mailOnly: true);
        }
        finally
        {
            throttled.Kill(entireProcessTree: true);
            throttled.WaitForExit();
            Environment.SetEnvironmentVariable("NORDELIX_MICROSOFT_URL", server.BaseUrl);
        }

        var window = new HistoryWindow();
        var history = (HistoryWindowViewModel)window.DataContext!;
        await history.LoadHistoryData();
        var runs = history.HistoryCollection.Where(h => h.OstFileName is "epsilon.olm" or "zeta.olm").ToList();
        Assert.Equal(2, runs.Count);
        foreach (var run in runs)
        {
            var file = progress.ProcessedFiles.Single(f => f.FileName == run.OstFileName);
            Assert.Equal(file.ProcessedItems, run.SuccessCount);
            Assert.True(run.TotalItems > 0);
            Assert.Contains(run.UserEmail, new[] { StandInServer.Admin, StandInServer.Adele });
        }
        var retried = runs.OrderByDescending(r => r.FailedCount).First();
        var failedBefore = retried.FailedCount;
        Assert.True(failedBefore > 0, "every second write was refused, so some items failed");

        // The retry button of the history window, against the same data served without refusals.
        var (clean, cleanUrl) = await StandInServer.StartAsync(data, throttleEvery: 0);
        string listing;
        try
        {
            typeof(HistoryWindow).GetMethod("RetryFailedButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(window, [new Button { CommandParameter = retried }, new RoutedEventArgs()]);
            for (int i = 0; i < 600 && retried.tracker != null; i++)
                await Task.Delay(100);
            using var http = new HttpClient();
            listing = await http.GetStringAsync($"{cleanUrl}/standin/mailboxes/{retried.UserEmail}?format=text");
        }
        finally
        {
            clean.Kill(entireProcessTree: true);
            Environment.SetEnvironmentVariable("NORDELIX_MICROSOFT_URL", server.BaseUrl);
        }
        Assert.True(retried.FailedCount < failedBefore);
        Assert.Equal(6, Under(Under(listing, sub), "Projects").Split('\n').Count(l => l.Contains("Project kickoff")));

        await history.DeleteHistory(retried);
        Assert.DoesNotContain(retried, history.HistoryCollection);
        Assert.False(Directory.Exists(retried.DbFolderPath));
    }
}

// The bulk window built in code shows each row of a loaded CSV with its options (BulkMigrationWindow's column builders).
public class BulkMigrationWindowTests
{
    [AvaloniaFact]
    public async Task The_bulk_window_shows_a_loaded_csv_row_with_its_options()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bulk-window-" + Guid.NewGuid().ToString("N"));
        var olm = OlmTestArchive.Create(folder);
        var csv = Path.Combine(folder, "mapping.csv");
        File.WriteAllLines(csv, ["OLM File Path,Username", $"{olm},{StandInServer.Admin}"]);
        var owner = new Window();
        owner.Show();
        var window = new BulkMigrationWindow(owner);
        window.Show();

        await ((BulkMigrationViewModel)window.DataContext!).LoadCsvAsync(csv);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        var grid = window.GetVisualDescendants().OfType<DataGrid>().Single();
        Assert.Contains(olm, grid.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Contains(StandInServer.Admin, grid.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text));
        Assert.Equal("Primary", grid.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem);
    }
}
