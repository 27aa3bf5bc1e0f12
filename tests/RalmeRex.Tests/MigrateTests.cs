using System.Collections.ObjectModel;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.ViewModels;
using Xunit;

namespace RalmeRex.Tests;

// Migration to Office 365 (J9, J10, J12) against the Office 365 stand-in, started behind the licence check
// the way ExportWindow does: its view model builds the tree, ExportProgressViewModel carries the choices and
// the connection, and ProgressWindow runs the job.
[Collection("StandIn")]
public class MigrateTests(StandInServer server)
{
    private static ExportProgressViewModel Prepare(MailboxType mailbox, string target, bool incremental, string? folder = null)
    {
        folder ??= Path.Combine(Path.GetTempPath(), "migrate-" + Guid.NewGuid().ToString("N"));
        var olm = File.Exists(Path.Combine(folder, "test.olm")) ? Path.Combine(folder, "test.olm") : OlmTestArchive.Create(folder);
        // ExportWindowViewModel is internal: created as ExportWindow's caller creates it, through reflection.
        var type = typeof(ExportProgressViewModel).Assembly.GetType("RalmeRex.ViewModels.ExportWindowViewModel")!;
        var export = Activator.CreateInstance(type, new ObservableCollection<string> { olm })!;
        var nodes = (ObservableCollection<RalmeRex.Models.TreeNode>)type.GetProperty("Nodes")!.GetValue(export)!;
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

    private static void CheckAll(IEnumerable<RalmeRex.Models.TreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            node.IsChecked = true;
            CheckAll(node.Nodes);
        }
    }

    private static async Task<ProgressWindow> RunAsync(ExportProgressViewModel vm)
    {
        var window = new ProgressWindow { DataContext = vm };
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        var finished = await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(90)));
        Assert.True(finished == closed.Task, "the migration did not finish");
        return window;
    }

    [AvaloniaFact]
    public async Task Connection_check_accepts_a_known_mailbox_and_group_and_refuses_unknown_ones()
    {
        var graph = GraphOfficeHelper.CreateGraphClient(StandInServer.ClientId, StandInServer.TenantId, StandInServer.ClientSecret);
        Assert.True(await GraphOfficeHelper.ValidateCredentialsAsync(graph, StandInServer.Adele));
        Assert.False(await GraphOfficeHelper.ValidateCredentialsAsync(graph, "nobody@contoso.onmicrosoft.com"));
        Assert.True(await GraphOfficeHelper.IsGroupAddressValid(graph, StandInServer.Group));
        Assert.False(await GraphOfficeHelper.IsGroupAddressValid(graph, "nogroup@contoso.onmicrosoft.com"));
    }

    [AvaloniaFact]
    public async Task Primary_mailbox_gets_folders_mail_attachment_contact_events_task_and_note_and_a_second_incremental_run_adds_nothing()
    {
        var vm = Prepare(MailboxType.Primary, StandInServer.Adele, true);
        var window = await RunAsync(vm);
        Assert.Equal(DialogResult.Ok, window.Result);

        var listing = await server.ListAsync(StandInServer.Adele);
        foreach (var expected in new[] { "Inbox", "Projects", "Sent Items", "Quarterly report", "report.txt", "Lunch?",
                     "Project kickoff", "Re: Lunch?" })
            Assert.Contains(expected, listing);
        Assert.True(File.Exists(vm.LogFilePath));
        Assert.True(Directory.Exists(IncrementalHelper.HistoryRoot));

        // The same archive again, incremental: nothing new lands.
        await RunAsync(Prepare(MailboxType.Primary, StandInServer.Adele, true, vm.DestinationPath));
        Assert.Equal(listing, await server.ListAsync(StandInServer.Adele));
    }

    [AvaloniaFact]
    public async Task Archive_mailbox_run_goes_through_EWS()
    {
        var vm = Prepare(MailboxType.Archive, StandInServer.Admin, false);
        var window = await RunAsync(vm);
        Assert.Equal(DialogResult.Ok, window.Result);

        var listing = await server.ListAsync(StandInServer.Admin);
        foreach (var expected in new[] { "Quarterly report", "Project kickoff", "Re: Lunch?" })
            Assert.Contains(expected, listing);
    }
}
