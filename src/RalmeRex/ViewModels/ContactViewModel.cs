/*
 * Presents contacts read from a mailbox file. PopulateTree asks the data service for contact
 * folders, builds a tree from them through the helper and appends it to Nodes. It then resets the
 * contact lists and selection, and selects the tree's first child. FilteredContacts is the list
 * shown to the user: ApplyFilter rebuilds it from Contacts whenever FilterText changes, while
 * UpdateContacts copies Contacts into it unfiltered and selects the first entry.
 */
using Aspose.Email.Storage.Olm;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using System.Collections.ObjectModel;

namespace RalmeRex.ViewModels;

public partial class ContactViewModel : ViewModelBase
{
    private readonly IOLMDataService _olmDataService;

    [ObservableProperty]
    private string _filterText;

    public ObservableCollection<TreeNode> Nodes { get; set; } = [];
    public ObservableCollection<ContactInfo> Contacts { get; set; } = [];
    /// <summary>
    /// It has no setter, so it is refilled in place and bindings keep watching the same instance.
    /// </summary>
    public ObservableCollection<ContactInfo> FilteredContacts { get; } = [];

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private TreeNode _selectedNode;

    [ObservableProperty]
    private ContactInfo _selectedContact;

    public ContactViewModel(IOLMDataService olmDataService)
    {
        _olmDataService = olmDataService;
        // Contacts is still empty at this point, so this call only leaves FilteredContacts empty.
        ApplyFilter();
    }

    public async Task PopulateTree(string ostFilePath)
    {
        // A null or empty path leaves the tree, the lists and the selection unchanged.
        if (!string.IsNullOrEmpty(ostFilePath))
        {
            IEnumerable<OlmFolder> contactsFolders = await _olmDataService.GetContactFoldersAsync(ostFilePath);
            TreeNode populatedTree = await OLMHelper.PopulateTreeAsync(ostFilePath, contactsFolders);
            // The new tree is appended rather than replacing the old one, so each call adds one
            // more root.
            Nodes.Add(populatedTree);

            SelectedNode = null;
            Contacts.Clear();
            FilteredContacts.Clear();
            SelectedContact = null;

            OnPropertyChanged(nameof(FilteredContacts));

            if (populatedTree.Nodes.Count > 0)
            {
                SelectedNode = populatedTree.Nodes[0];
                // FilteredContacts was cleared above, and this guard keeps the index valid while
                // it is still empty.
                if (FilteredContacts.Count > 0)
                {
                    SelectedContact = FilteredContacts[0];
                }
            }
        }
    }

    private void ApplyFilter()
    {
        // A contact is kept when FilterText occurs, ignoring case, in its name or in any non-null
        // phone, email or company field; for example "ann" matches a FullName of "Joanne". Results
        // are sorted by FullName.
        List<ContactInfo> filtered = [.. Contacts
            .Where(p => p.FullName.Contains(FilterText, StringComparison.OrdinalIgnoreCase)
                || (p.Mobile != null && p.Mobile.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
                || (p.Business != null && p.Business.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
                || (p.Home != null && p.Home.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
                || (p.Email != null && p.Email.Contains(FilterText, StringComparison.OrdinalIgnoreCase))
                || (p.Company != null && p.Company.Contains(FilterText, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.FullName)];

        FilteredContacts.Clear();
        foreach (ContactInfo contact in filtered)
        {
            FilteredContacts.Add(contact);
        }
    }
    public void UpdateContacts()
    {
        // Contacts are appended in their stored order, without filtering or sorting, and
        // FilteredContacts is not cleared first.
        foreach (var contact in Contacts)
        {
            FilteredContacts.Add(contact);
        }
        if (FilteredContacts.Count > 0)
        {
            SelectedContact = FilteredContacts[0];
        }
        OnPropertyChanged(nameof(FilteredContacts));
    }

    partial void OnFilterTextChanged(string value)
    {
        ApplyFilter();
    }
}
