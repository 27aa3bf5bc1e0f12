/*
 * Avalonia view code-behind that loads tasks from an OLM mailbox file, using Aspose.Email, for the
 * folder chosen in a tree, and passes the task picked in a list to the view model. A folder change
 * clears the view model's lists and selected task, reads the folder's messages, and stores them
 * sorted by subject before calling UpdateTasks. Read errors are caught and ignored.
 */
using Avalonia.Controls;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace RalmeRex.Views;

public partial class TaskView : UserControl
{
    public TaskView()
    {
        InitializeComponent();
    }
    private void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not TaskViewModel vm)
            return;

        // Clearing first means a node without an entry id, or a failed read, leaves no tasks
        // behind.
        vm.Tasks.Clear();
        vm.FilteredTasks.Clear();
        vm.SelectedTask = null;
        var selectedFolder = TasksFolderTree.SelectedItem as TreeNode;
        if (selectedFolder != null && !string.IsNullOrEmpty(selectedFolder.EntryIdString))
        {
            try
            {
            using var fileStream = new FileStream(selectedFolder.File, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var olmStorage = new Aspose.Email.Storage.Olm.OlmStorage(fileStream);
            var folder = olmStorage.GetFolder(selectedFolder.EntryIdString);

            if (folder != null)
            {
                foreach (var msg in folder.EnumerateMapiMessages())
                {
                    vm.Tasks.Add(TaskInfo.FromMapiMessage(msg));
                }
                // Assigns a new sorted collection, so Tasks is a different instance afterward.
                vm.Tasks = new ObservableCollection<TaskInfo>(vm.Tasks.OrderBy(c => c.Subject));
            }
            }
            catch (Exception)
            {
            }
        }

        // Runs whether or not loading happened, after Tasks holds its final contents.
        vm.UpdateTasks();
    }
    private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is TaskViewModel vm)
        {
            try
            {
                var item = (TaskInfo?)TasksListView.SelectedItem;
                // A null selection, as when the list is cleared, keeps the earlier SelectedTask
                // value.
                if (item is not null)
                {
                    vm.SelectedTask = item;
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
