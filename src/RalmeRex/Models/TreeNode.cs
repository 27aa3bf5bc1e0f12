/*
 * Represents a checkable node in a folder tree with its icon, name, item count, entry id, source
 * file and folder type. The constructors look up the icon by resource key in the running Avalonia
 * application. Checking or unchecking a node pushes the same value down to its children.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRex.Models;
public partial class TreeNode : ObservableObject
{
    [ObservableProperty]
    public bool isChecked;
    
    public ObservableCollection<TreeNode> Nodes { get; set; }
    public StreamGeometry Icon { get; set; }
    public string Name { get; set; }
    public int Count { get; set; }
    public string EntryIdString { get; set; }
    public string File { get; set; }
    public string FolderType { get; set; }

    /// <summary>
    /// Only the constructor that takes iconName without subNodes sets IconName. Nodes built any
    /// other way have a null IconName, so this returns false for them.
    /// </summary>
    public bool IsRootNode => IconName == "PersonMailRegular";
    public string IconName { get; private set; }  
    public bool IsIconVisible { get; set; }
    public bool IsCountVisible { get; set; }
    public TreeNode()
    {
        this.Name = "";
        this.File = "";
        this.EntryIdString = "";
        this.Nodes = new ObservableCollection<TreeNode>();
    }
    public TreeNode(string name, string file, string entryIdString, int count, string iconName = "FolderRegular",bool isIconVisible=true,bool isCountVisible=true,  string folderType="")
    {
        this.Name = name;
        this.File = file;
        this.EntryIdString = entryIdString;
        this.Count = count;
        this.Nodes = new ObservableCollection<TreeNode>();
        this.FolderType = folderType;    
        this.IsIconVisible = isIconVisible;
        this.IsCountVisible = isCountVisible;
        IconName = iconName;
        // If no resource exists under the key, Icon stays null. A resource under the key that is
        // not a StreamGeometry makes the cast throw.
        if (Application.Current.TryFindResource(iconName, out var value))
        {
            this.Icon = (StreamGeometry)value;  
        }
    }

    public TreeNode(string name,string file,string entryIdString,int count,ObservableCollection<TreeNode> subNodes,string iconName="FolderRegular", bool isIconVisible = true, bool isCountVisible = true)
    {
        this.Name = name;
        this.File = file;
        this.EntryIdString = entryIdString;
        this.Count = count;
        // The caller's collection is used directly, not copied, so later changes to it show up in
        // this node.
        this.Nodes = subNodes;
        this.IsIconVisible = isIconVisible;
        this.IsCountVisible = isCountVisible;
        if (Application.Current.TryFindResource(iconName, out var value))
        {
            this.Icon = (StreamGeometry)value;  
        }
    }

    /// <summary>
    /// Each child's IsChecked setter fires that child's own handler, so the value spreads through
    /// the whole subtree. A child that already holds the value raises no change, so its subtree is
    /// left as it is. Nothing is propagated up to parent nodes.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        foreach (var node in Nodes)
        {
            node.IsChecked = value;
        }
    }
}
