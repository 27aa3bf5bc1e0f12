/*
 * Drives a notes view. PopulateTree loads folder data for an archive path into a tree. Notes holds
 * the current notes, and FilteredNotes mirrors them, filtered by FilterText and sorted by Subject.
 * Changing FilterText runs the filter again, and UpdateNotes copies Notes into FilteredNotes
 * unfiltered and selects the first entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace RalmeRex.ViewModels
{
    public partial class NoteViewModel : ViewModelBase
    {
        private readonly IOLMDataService _olmDataService;

        [ObservableProperty]
        private string _filterText;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private NoteInfo _selectedNote;
        public ObservableCollection<TreeNode> Nodes { get; set; } =
      new ObservableCollection<TreeNode>();
        public ObservableCollection<NoteInfo> Notes { get; set; } =
       new ObservableCollection<NoteInfo>();
        public ObservableCollection<NoteInfo> FilteredNotes { get; } = new ObservableCollection<NoteInfo>();


        public NoteViewModel(IOLMDataService olmDataService)
        {
            _olmDataService = olmDataService;
            // Setting FilterText from null to an empty string fires OnFilterTextChanged, so the
            // filter runs here and again on the next line; Notes is still empty, so FilteredNotes
            // stays empty.
            FilterText = "";
            ApplyFilter();
        }

        public async Task PopulateTree(string OlmFilePath)
        {
            // A null or empty path leaves the tree, both lists and both selections untouched.
            if (!String.IsNullOrEmpty(OlmFilePath))
            {
                var RootFolderList = await _olmDataService.GetNoteFoldersAsync(OlmFilePath);
                var rootTreeNode = await OLMHelper.PopulateTreeAsync(OlmFilePath, RootFolderList);
                // The new root is appended, and any roots already in Nodes stay.
                Nodes.Add(rootTreeNode);
                SelectedNode = null;
                Notes.Clear();
                FilteredNotes.Clear();
                SelectedNote = null;
                OnPropertyChanged(nameof(FilteredNotes));
                if (rootTreeNode.Nodes.Count > 0)
                {
                    SelectedNode = rootTreeNode.Nodes[0];
                    // The first note is chosen only if Notes already holds items once SelectedNode
                    // has been set; otherwise SelectedNote stays null.
                    if (Notes.Count > 0)
                    {
                        SelectedNote = Notes[0];
                    }
                }
            }
        }

        partial void OnFilterTextChanged(string value)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // An empty FilterText matches every note, because Contains with an empty string is
            // true. For example, the filter "plan" keeps "Q3 Planning" and "plans" without regard
            // to case, ordered by Subject.
            var filter = Notes
             .Where(p => p.Subject.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
             .OrderBy(p => p.Subject)
             .ToList();
            FilteredNotes.Clear();
            foreach (var item in filter)
                FilteredNotes.Add(item);
        }
        public void UpdateNotes()
        {
            // Notes are appended unfiltered, in their own order, after whatever FilteredNotes
            // already holds.
            foreach (var item in Notes)
                FilteredNotes.Add(item);
            if (FilteredNotes.Count > 0)
            {
                SelectedNote = FilteredNotes[0];
            }

            OnPropertyChanged(nameof(FilteredNotes));
        }
    }
}
