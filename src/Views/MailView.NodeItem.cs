/*
 * Builds the row shown for one mail tree node, with an icon, the name and a dimmed count laid out
 * side by side, each bound by name to the row's DataContext. A context menu offering Migrate and
 * Remove is attached to the row, and its click handlers live elsewhere in MailView.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RalmeRex.ViewModels;

namespace RalmeRex.Views;

public partial class MailView : UserControl
{

    private Control BuildMailNodeItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var contextMenu = new ContextMenu();
        // This binding resolves against the panel's DataContext, so the menu shows only when that
        // node's IsRootNode is true.
        contextMenu.Bind(IsVisibleProperty, new Binding("IsRootNode"));
        // The pattern matches only a TreeNode whose IsRootNode is false, so a null or other
        // DataContext still lets the menu open.
        contextMenu.Opening += (_, e) => e.Cancel = panel.DataContext is Models.TreeNode { IsRootNode: false }; // no empty popup where the menu is hidden

        var migrateItem = new MenuItem
        {
            Header = "Migrate",
            Icon = new PathIcon { Data = this.FindResource("ShareRegular") as Geometry }
        };
        migrateItem.Click += ExportMenuItem_Click;
        contextMenu.Items.Add(migrateItem);

        var removeItem = new MenuItem
        {
            Header = "Remove",
            Icon = new PathIcon { Data = this.FindResource("DeleteRegular") as Geometry }
        };
        removeItem.Click += RemoveNode_Click;
        contextMenu.Items.Add(removeItem);

        panel.ContextMenu = contextMenu;

        var icon = new PathIcon { Width = 16 };
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        // Because visibility is bound on its own, a hidden icon takes no room and the name moves
        // left.
        icon.Bind(IsVisibleProperty, new Binding("IsIconVisible"));
        panel.Children.Add(icon);

        var nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(nameText);

        var countText = new TextBlock
        {
            Opacity = 0.6,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        countText.Bind(TextBlock.TextProperty, new Binding("Count"));
        countText.Bind(IsVisibleProperty, new Binding("IsCountVisible"));
        panel.Children.Add(countText);

        return panel;
    }
}
