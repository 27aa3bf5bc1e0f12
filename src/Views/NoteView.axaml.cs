/*
 * Code-behind for a notes view that keeps its note list in step with its two selection controls.
 * Picking a node in the folder tree reloads the view model's notes from that node's OLM file.
 * Picking a list entry makes it the selected note.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System;
using System.IO;
using System.Linq;

namespace RalmeRex.Views;

public partial class NoteView : UserControl
{
    public NoteView()
    {
        InitializeComponent();
    }

    private void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is NoteViewModel vm)
        {
            // The list is emptied first, so a node without notes, or a failed read, leaves no
            // notes from the previous folder.
            vm.Notes.Clear();
            vm.FilteredNotes.Clear();
            vm.SelectedNote = null;
            if (NotesFolderTree.SelectedItem is TreeNode item)
            {
                if (!string.IsNullOrEmpty(item.EntryIdString))
                {
                    try
                    {
                    // The stream and storage stay open only while this folder's messages are read.
                    using (FileStream fileStream = new FileStream(item.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var olmStorage = new Aspose.Email.Storage.Olm.OlmStorage(fileStream))
                    {
                        var getFolder = olmStorage.GetFolder(item.EntryIdString);
                        if (getFolder is not null)
                        {
                            foreach (var message in getFolder.EnumerateMapiMessages())
                            {
                                vm.Notes.Add(NoteInfo.FromMapiMessage(message));
                            }

                            // The collection is replaced by a new one sorted by subject. An
                            // exception aborts loading, keeping any notes already added.
                            vm.Notes = new System.Collections.ObjectModel.ObservableCollection<NoteInfo>(
                                vm.Notes.OrderBy(x => x.Subject));
                        }
                    }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Update UI to reflect changes
            vm.UpdateNotes();
        }
    }

    private void ListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is NoteViewModel vm)
        {
            try
            {
                // Clearing the list selection leaves the previous SelectedNote in place.
                if (NotesListView.SelectedItem is NoteInfo item)
                {
                    vm.SelectedNote = item;
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
