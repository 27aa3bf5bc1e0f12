/*
 * Builds, in code rather than markup, the row controls that ContactView's layout templates use.
 * The folder tree gets a horizontal summary row of icon, name and count. The contact list gets a
 * two-column row with a round avatar showing initials, beside the full name and title. Each
 * builder makes a new control tree on every call and wires its parts with Bindings whose paths
 * resolve against the row's data context. The same tree therefore serves any item exposing those
 * properties. The two entry methods accept an IServiceProvider, as template builders do, but pass
 * nothing from it on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RalmeRex.Views
{
    public partial class ContactView : UserControl
    {
        // Folder tree row and contact list row, as the layout's templates take them
        private static Control BuildFolderTreeItem(IServiceProvider serviceProvider) => BuildSummaryRow();

        /// <summary>
        /// The serviceProvider argument is ignored, and every call yields an independent tree, so
        /// no two rows share controls.
        /// </summary>
        private static Control BuildContactListItem(IServiceProvider serviceProvider) => BuildContactItem();

        private static Control BuildSummaryRow()
        {
            var root = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10d,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The icon takes its geometry from Icon, is held at 16 wide, and is hidden whenever
            // IsIconVisible is false.
            var icon = new PathIcon();
            root.Children.Add(icon);
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            icon.Width = 16d;
            icon.Bind(Visual.IsVisibleProperty, new Binding("IsIconVisible"));

            var displayText = new TextBlock();
            root.Children.Add(displayText);
            displayText.Bind(TextBlock.TextProperty, new Binding("Name"));
            displayText.VerticalAlignment = VerticalAlignment.Center;

            // The emailAddresses text shows Count, dimmed and smaller than the name, and is hidden
            // when IsCountVisible is false.
            var emailAddresses = new TextBlock();
            root.Children.Add(emailAddresses);
            emailAddresses.Bind(TextBlock.TextProperty, new Binding("Count"));
            emailAddresses.Opacity = 0.7d;
            emailAddresses.FontSize = 12d;
            emailAddresses.VerticalAlignment = VerticalAlignment.Center;
            emailAddresses.Bind(Visual.IsVisibleProperty, new Binding("IsCountVisible"));

            return root;
        }

        private static Control BuildContactItem()
        {
            // The Auto column sizes to the 40-wide avatar, and the Star column takes all remaining
            // width, which gives the text trimming below a bounded width to cut against.
            var root = new Grid
            {
                Margin = new Thickness(2d, 2d, 2d, 2d),
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                }
            };

            var avatar = new Border();
            root.Children.Add(avatar);
            Grid.SetColumn(avatar, 0);
            avatar.Width = 40d;
            avatar.Height = 40d;
            // A radius of 20 on a 40 by 40 box, half of each side, rounds the square into a
            // circle, filled from RandomColor.
            avatar.CornerRadius = new CornerRadius(20d, 20d, 20d, 20d);
            avatar.Bind(Border.BackgroundProperty, new Binding("RandomColor"));

            var initial = new TextBlock();
            avatar.Child = initial;
            initial.Bind(TextBlock.TextProperty, new Binding("Initials"));
            initial.HorizontalAlignment = HorizontalAlignment.Center;
            initial.VerticalAlignment = VerticalAlignment.Center;
            initial.Foreground = Brushes.White;
            initial.FontWeight = FontWeight.SemiBold;

            var details = new StackPanel();
            root.Children.Add(details);
            Grid.SetColumn(details, 1);
            // The 12 left margin separates the stacked name and title from the avatar.
            details.Margin = new Thickness(12d, 0d, 8d, 0d);
            details.Spacing = 2d;
            details.VerticalAlignment = VerticalAlignment.Center;

            var name = new TextBlock();
            details.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("FullName"));
            name.FontSize = 14d;
            name.FontWeight = FontWeight.Normal;
            // With one line and ellipsis trimming, a long name is cut at the column edge instead
            // of wrapping; the title below behaves the same.
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.MaxLines = 1;

            var title = new TextBlock();
            details.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 12d;
            title.Opacity = 0.6d;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.MaxLines = 1;

            return root;
        }
    }
}
