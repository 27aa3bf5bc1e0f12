using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using Xunit;

namespace RalmeRex.Tests;

// The contacts, tasks and notes tabs as MainWindow hosts them, filled the way MailView fills them
// after opening an archive (PopulateTree selects the first folder; the view loads its items).
public class ContactTaskNoteViewTests
{
    [AvaloniaFact]
    public async Task Contact_task_and_note_fields_show_in_their_views()
    {
        var archive = OlmTestArchive.Create(Directory.CreateTempSubdirectory().FullName);
        var main = App.ServiceProvider!.GetRequiredService<MainWindowViewModel>();
        var contactView = new ContactView { DataContext = main.ContactView };
        var taskView = new TaskView { DataContext = main.TaskView };
        var noteView = new NoteView { DataContext = main.NoteView };
        // The three views sit in tabs, and only the selected tab's content counts as effectively
        // visible to UiTest.Texts.
        var window = new Window
        {
            Width = 1400,
            Height = 900,
            Content = new TabControl { Items = { new TabItem { Content = contactView }, new TabItem { Content = taskView }, new TabItem { Content = noteView } } }
        };
        window.Show();
        var tabs = (TabControl)window.Content;

        await main.ContactView.PopulateTree(archive);
        await UiTest.WaitUntil(() => main.ContactView.SelectedContact != null);
        var contactTexts = UiTest.Texts(contactView);
        Assert.Contains(main.ContactView.SelectedContact!.FullName, contactTexts);
        Assert.StartsWith("Dana", main.ContactView.SelectedContact.FullName);
        Assert.Contains("Contoso", contactTexts);
        Assert.Contains("Engineer", contactTexts);
        Assert.Contains("+1 555 0101", contactTexts);
        Assert.Contains("dana@contoso.com", contactTexts);

        // The tab is selected before loading, so the task view is visible when its texts are read.
        tabs.SelectedIndex = 1;
        await main.TaskView.PopulateTree(archive);
        await UiTest.WaitUntil(() => main.TaskView.SelectedTask != null);
        Assert.Equal("Send invoices", main.TaskView.SelectedTask!.Subject);
        // Only the date part is compared, since the due date may carry a time.
        Assert.Equal(new DateTime(2024, 3, 8), main.TaskView.SelectedTask.DueDate.Date);
        Assert.Contains("Send invoices", UiTest.Texts(taskView));

        tabs.SelectedIndex = 2;
        await main.NoteView.PopulateTree(archive);
        await UiTest.WaitUntil(() => main.NoteView.SelectedNote != null);
        var noteTexts = UiTest.Texts(noteView);
        Assert.Contains("Wi-Fi password", noteTexts);
        Assert.Contains("guest / welcome123", noteTexts);
        Assert.Contains(main.NoteView.SelectedNote!.DateTimeString, noteTexts);
        Assert.StartsWith("1 Mar 2024", main.NoteView.SelectedNote.DateTimeString);

        // The search box filters the list by subject
        main.NoteView.FilterText = "nothing like it";
        // The filter applies at once, so no wait is needed.
        Assert.Empty(main.NoteView.FilteredNotes);

        // An archive that is gone when its folder is picked again leaves the lists empty
        File.Delete(archive);
        foreach (var (view, treeName) in new (UserControl, string)[] { (contactView, "ContactsFolderTree"), (taskView, "TasksFolderTree"), (noteView, "NotesFolderTree") })
        {
            var tree = view.FindControl<TreeView>(treeName)!;
            var folder = tree.SelectedItem;
            // Clearing the selection first makes the reassignment a real change; setting the same
            // item alone would raise nothing.
            tree.SelectedItem = null;
            tree.SelectedItem = folder;
        }
        // The sum reaches zero only when all three lists are emptied.
        await UiTest.WaitUntil(() => main.ContactView.Contacts.Count + main.TaskView.Tasks.Count + main.NoteView.Notes.Count == 0);
        window.Close();
    }
}
