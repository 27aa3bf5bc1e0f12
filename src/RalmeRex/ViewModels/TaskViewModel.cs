/*
 * Holds task browser state: a folder tree built from an OLM file's task folders, the task list,
 * and a filtered, subject-sorted copy for the view. PopulateTree builds the tree, resets
 * selections, then selects the first child folder. Changing FilterText rebuilds FilteredTasks from
 * Tasks.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Olm;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace RalmeRex.ViewModels
{
    public partial class TaskViewModel : ViewModelBase
    {
        private readonly IOLMDataService _olmDataService;

        public ObservableCollection<TreeNode> Nodes { get; set; } = new();
        public ObservableCollection<TaskInfo> Tasks { get; set; } = new();

        [ObservableProperty] private string? _filterText;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private TreeNode? _selectedNode;

        [ObservableProperty] 
        private TaskInfo? _selectedTask;

        public ObservableCollection<TaskInfo> FilteredTasks { get; } = new();

        public TaskViewModel(IOLMDataService olmDataService)
        {
            _olmDataService = olmDataService;
            FilterText = "";
            // Setting FilterText from null to "" already ran ApplyFilter through
            // OnFilterTextChanged. Every subject contains "", but Tasks is still empty here.
            ApplyFilter();   // Apply default filter
        }

        public async Task PopulateTree(string OlmFilePath)
        {
            // A null or empty path leaves all state unchanged.
            if (!string.IsNullOrEmpty(OlmFilePath))
            {
                var folders = await _olmDataService.GetTaskFoldersAsync(OlmFilePath);
                var treeNode = await OLMHelper.PopulateTreeAsync(OlmFilePath, folders);
                // Appends a root, and roots from earlier calls stay in Nodes.
                Nodes.Add(treeNode);


                SelectedNode = null;
                Tasks.Clear();
                FilteredTasks.Clear();
                OnPropertyChanged(nameof(FilteredTasks));
                SelectedTask = null;

                if (treeNode.Nodes.Count > 0)
                {
                    SelectedNode = treeNode.Nodes[0];

                    // FilteredTasks was just cleared, so this finds a task only if handlers run by
                    // the SelectedNode assignment refilled it.
                    if (FilteredTasks.Count > 0)
                    {
                        SelectedTask = FilteredTasks[0];
                    }
                }
            }
        }

        partial void OnFilterTextChanged(string? value)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Case-insensitive subject match, then alphabetical order. For example, filter "rep"
            // keeps "Report" and "Quarterly REPORT", with "Quarterly REPORT" first.
            var filtered = this.Tasks
            .Where(p => p.Subject.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Subject)
            .ToList();

            FilteredTasks.Clear();
            foreach (var item in filtered)
            {
                FilteredTasks.Add(item);
            }
        }

        public void UpdateTasks()
        {

            // Adds every task unfiltered and unsorted, keeping entries already present, then
            // selects the first.
            foreach (var task in Tasks)
            {
                FilteredTasks.Add(task);
            }
            if (FilteredTasks.Count > 0)
            {
                SelectedTask = FilteredTasks[0];
            }
            OnPropertyChanged(nameof(FilteredTasks));
        }
    }
}
