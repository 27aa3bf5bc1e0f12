/*
 * Builds in code the header and cell controls for a grid of migration rows. Each row shows a
 * source path with a "more" button, a target-mailbox text box, and checkboxes for the row's item
 * categories. Bindings without a source resolve against each control's DataContext. The select-all
 * header instead reads SelectAll from the enclosing Window's DataContext. Column headers come from
 * the shared BuildHeader helper, and every boolean cell comes from BuildCenteredCheckBox with a
 * different property path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace RalmeRex
{
    public partial class BulkMigrationWindow : Window
    {
        /// <summary>
        /// The header has no row item of its own, so the binding climbs the visual tree to the
        /// first Window ancestor and reads SelectAll from that window's DataContext.
        /// </summary>
        private static Control BuildSelectAllHeader()
        {
            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("DataContext.SelectAll")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            return checkBox;
        }

        private static Control BuildSelectCell()
        {
            return BuildCenteredCheckBox("IsChecked");
        }

        /// <summary>
        /// This method is not static because it reads a resource through this.FindResource and
        /// attaches the window's own MoreButton_Click handler. Each row gets its own button, so the
        /// handler learns which one was clicked from the sender.
        /// </summary>
        private Control BuildSourceCell()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4)
            };
            text.Bind(TextBlock.TextProperty, new Binding("PstFilePath") { Mode = BindingMode.TwoWay });
            panel.Children.Add(text);

            var moreButton = new Button();
            moreButton.Click += MoreButton_Click;
            // If "MoreRegular" is not found or is not a Geometry, the as-cast yields null and the
            // icon draws no shape.
            moreButton.Content = new PathIcon
            {
                Data = this.FindResource("MoreRegular") as Geometry,
                Width = 12,
                Height = 12
            };
            panel.Children.Add(moreButton);

            return panel;
        }

        private static Control BuildTargetMailboxEditor()
        {
            var textBox = new TextBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            textBox.Bind(TextBox.TextProperty, new Binding("UserName"));
            return textBox;
        }

        private static Control BuildEmailsHeader() => BuildHeader("Emails");

        private static Control BuildEmailsCell() => BuildCenteredCheckBox("IsMail");

        private static Control BuildContactsHeader() => BuildHeader("Contacts");

        private static Control BuildContactsCell() => BuildCenteredCheckBox("IsContact");

        private static Control BuildCalendarHeader() => BuildHeader("Calendar");

        private static Control BuildCalendarCell() => BuildCenteredCheckBox("IsCalendar");

        private static Control BuildTasksHeader() => BuildHeader("Tasks");

        private static Control BuildTasksCell() => BuildCenteredCheckBox("IsTask");

        private static Control BuildNotesHeader() => BuildHeader("Notes");

        private static Control BuildNotesCell() => BuildCenteredCheckBox("IsNote");

        private static Control BuildMigrateToHeader() => BuildHeader("Migrate to");

        private static Control BuildHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The binding has no explicit source, so it reads the named boolean property from the
        /// checkbox's DataContext. That lets one helper serve the IsChecked, IsMail, IsContact,
        /// IsCalendar, IsTask and IsNote cells.
        /// </summary>
        private static Control BuildCenteredCheckBox(string path)
        {
            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
            return checkBox;
        }
    }
}
