/*
 * Static factory methods that build the header and cell controls for the columns of a bulk
 * migration grid in code rather than markup. Each header method returns a centered TextBlock with
 * fixed text. Each cell method returns a control whose bindings name no source, so they resolve
 * against the data context the control gets where it is placed (the row item). Only
 * BuildMigrateToCell uses the service provider, to look up a converter resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;

namespace RalmeRex
{
    public partial class BulkMigrationWindow : Window
    {
        private partial class ColumnTemplates
        {
            /// <summary>
            /// The combo box lists MailboxTypeOptions and keeps SelectedMailboxType in step with
            /// the chosen item, passing values through a converter found by resource key.
            /// </summary>
            public static Object BuildMigrateToCell(IServiceProvider serviceProvider)
            {
                var comboBox = new ComboBox
                {
                    Margin = new Thickness(5, 0, 5, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("MailboxTypeOptions"));
                // ProvideValue resolves the "MailboxTypeToStringConverter" key through the given
                // service provider, so the provider must give access to resources that hold this
                // key.
                var converter = new StaticResourceExtension("MailboxTypeToStringConverter").ProvideValue(serviceProvider);
                // TwoWay with PropertyChanged pushes a new selection to SelectedMailboxType at
                // once. The explicit cast throws InvalidCastException if the found resource is not
                // an IValueConverter.
                comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMailboxType")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Converter = (IValueConverter)converter
                });
                return comboBox;
            }

            public static Object BuildDateFilterHeader(IServiceProvider serviceProvider)
            {
                return new TextBlock
                {
                    Text = "Date Filter",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            public static Object BuildDateFilterCell(IServiceProvider serviceProvider)
            {
                var checkBox = new CheckBox();
                // TwoWay is set explicitly, so ticking or clearing the box writes
                // IsDateFilterChecked back to the row.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDateFilterChecked")
                {
                    Mode = BindingMode.TwoWay
                });
                checkBox.HorizontalAlignment = HorizontalAlignment.Center;
                return checkBox;
            }

            public static Object BuildFromHeader(IServiceProvider serviceProvider)
            {
                return new TextBlock
                {
                    Text = "From",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            public static Object BuildFromCell(IServiceProvider serviceProvider)
            {
                // The Viewbox is fixed at 240 wide with Uniform stretch, so the 35-high date
                // picker inside is scaled to that width while keeping its proportions.
                var viewbox = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Width = 240,
                    Margin = new Thickness(5, 0, 5, 0)
                };
                var datePicker = new DatePicker();
                viewbox.Child = datePicker;
                // The "DatePicker" style class lets styles that select on this class apply to the
                // picker.
                datePicker.Classes.Add("DatePicker");
                datePicker.Height = 35;
                // No mode is given, so the default mode of SelectedDateProperty decides whether
                // picked dates reach StartDate.
                datePicker.Bind(DatePicker.SelectedDateProperty, new Binding("StartDate"));
                return viewbox;
            }

            public static Object BuildToHeader(IServiceProvider serviceProvider)
            {
                return new TextBlock
                {
                    Text = "To",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            /// <summary>
            /// Builds the same scaled date picker as BuildFromCell, but bound to EndDate.
            /// </summary>
            public static Object BuildToCell(IServiceProvider serviceProvider)
            {
                var viewbox = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Width = 240,
                    Margin = new Thickness(5, 0, 5, 0)
                };
                var datePicker = new DatePicker();
                viewbox.Child = datePicker;
                datePicker.Classes.Add("DatePicker");
                datePicker.Height = 35;
                datePicker.Bind(DatePicker.SelectedDateProperty, new Binding("EndDate"));
                return viewbox;
            }

            public static Object BuildSubFolderHeader(IServiceProvider serviceProvider)
            {
                return new TextBlock
                {
                    Text = "Create Sub-folder",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            public static Object BuildSubFolderCell(IServiceProvider serviceProvider)
            {
                var textBox = new TextBox();
                // LostFocus means SubFolderName is updated only when the box loses focus, not on
                // every keystroke.
                textBox.Bind(TextBox.TextProperty, new Binding("SubFolderName")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                });
                textBox.VerticalAlignment = VerticalAlignment.Center;
                textBox.Margin = new Thickness(5, 0, 5, 0);
                return textBox;
            }

            public static Object BuildIncrementalHeader(IServiceProvider serviceProvider)
            {
                return new TextBlock
                {
                    Text = "Incremental",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            public static Object BuildIncrementalCell(IServiceProvider serviceProvider)
            {
                var checkBox = new CheckBox();
                // Unlike the date filter box, this binding sets no mode, so the default mode of
                // IsCheckedProperty decides whether clicks reach IsIncrementalChecked.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsIncrementalChecked"));
                checkBox.HorizontalAlignment = HorizontalAlignment.Center;
                return checkBox;
            }
        }
    }
}
