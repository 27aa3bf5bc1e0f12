/*
 * Carries the settings for one export run and the progress state that a progress view binds to.
 * One constructor takes a checked folder tree, content-type flags and an optional date range. The
 * other takes a list of messages that is already loaded. Neither constructor sets the server and
 * account properties, so they are assigned afterwards. IsNodeChecked tells whether any part of a
 * tree branch was chosen.
 */
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using System.Collections.ObjectModel;

namespace RalmeRex.ViewModels;

public partial class ExportProgressViewModel : ViewModelBase
{
    public string LogFilePath { get; set; }
    public ObservableCollection<TreeNode> Nodes;
    public string DestinationPath { get; set; }

    [ObservableProperty]
    public string currentFolderName;

    [ObservableProperty]
    private string exportCompleted;

    /// <summary>
    /// The generated properties raise change notifications, so a bound progress display follows
    /// ProgressValue against ProgressMaximum.
    /// </summary>
    [ObservableProperty]
    private long progressValue;

    [ObservableProperty]
    private long progressMaximum;

    [ObservableProperty]
    private bool isRunning;

    [ObservableProperty]
    private bool isCancelled;

    public bool IsMail { get; set; }
    public bool IsContact { get; set; }
    public bool IsCalendar { get; set; }
    public bool IsTask { get; set; }
    public bool IsNote { get; set; }
    public bool IsDateFilterChecked { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public MailboxType SelectedMailboxOption { get; set; }
    public bool IsIncrementalChecked { get; set; }
    public string ArchiveName { get; set; }
    public string Server { get; set; }
    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string ClientSecret { get; set; }
    public int CredentialId { get; set; }
    public string UserEmail { get; set; }
    public string TargetMailbox { get; set; }

    /// <summary>
    /// The list starts empty, so the tree-based constructor leaves it as an empty list rather than
    /// null.
    /// </summary>
    public List<MapiMessage> Messages = [];

    public ExportProgressViewModel(
        ObservableCollection<TreeNode> nodes, 
        string destinationPath, 
        MailboxType selectedMailboxOption, 
        bool isIncrementalChecked, 
        string archiveName, 
        bool isDateFilterChecked, 
        bool isMail, 
        bool isContact, 
        bool isCalendar, 
        bool isTask, 
        bool isNote, 
        DateTimeOffset? startDate, 
        DateTimeOffset? endDate)
    {
        // The caller's collection is kept by reference, so later checks see its current nodes and
        // their check states.
        Nodes = nodes;
        DestinationPath = destinationPath;
        SelectedMailboxOption = selectedMailboxOption;
        IsIncrementalChecked = isIncrementalChecked;
        ArchiveName = archiveName;
        IsMail = isMail;
        IsContact = isContact;
        IsCalendar = isCalendar;
        IsTask = isTask;
        IsNote = isNote;
        IsDateFilterChecked = isDateFilterChecked;
        StartDate = startDate;
        EndDate = endDate;
    }

    /// <summary>
    /// This constructor leaves Nodes null, every content flag and the date and incremental options
    /// false, and both dates null.
    /// </summary>
    public ExportProgressViewModel(List<MapiMessage> messages, string destinationPath, MailboxType selectedMailboxOption, string archiveName)
    {
        Messages = messages;
        DestinationPath = destinationPath;
        SelectedMailboxOption = selectedMailboxOption;
        ArchiveName = archiveName;
    }

    public bool IsNodeChecked(TreeNode treeNode)
    {
        // The check is depth-first and short-circuiting: it returns true as soon as the node or
        // any descendant is checked. For example, an unchecked root with an unchecked child and a
        // checked grandchild gives true.
        return treeNode.IsChecked || treeNode.Nodes.Any(IsNodeChecked);
    }
}
