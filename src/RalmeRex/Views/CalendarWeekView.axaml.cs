/*
 * Builds in code the templates for a week calendar with a header row of day headings and a
 * schedule row of day columns. Both rows use the same seven-column panel, so day N of either row
 * lands in the same column. Header items reuse the shared day layout with events built by
 * ItemTemplates. Schedule items are bare canvases of appointments built by the view. All content
 * is filled by bindings against each day item's data context rather than the template arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace RalmeRex.Views
{
    public partial class CalendarWeekView : UserControl
    {
        // Header row: seven day headings with the day's all-day events
        private static ITemplate<Panel?> CreateDayHeaderPanelTemplate() => CreateWeekDaysPanel();

        private static IDataTemplate CreateDayHeaderItemTemplate(CalendarWeekView view)
        {
            // The provider is created once, when the template is made, and every header event
            // built from the template shares it.
            var provider = new RootObjectServiceProvider(null, view);
            return CreateDayTemplate(new FuncDataTemplate<object>((_, _) => (Control)ItemTemplates.BuildItem(provider)));
        }

        // Schedule: seven day columns with the day's appointments placed by their offsets
        private static ITemplate<Panel?> CreateDayColumnPanelTemplate() => CreateWeekDaysPanel();

        private static IDataTemplate CreateDayColumnItemTemplate(CalendarWeekView view)
        {
            // The lambda captures the view, so each day column asks that view instance to build
            // its appointment controls.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var appointments = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel?>(() => new Canvas()),
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => view.BuildAppointmentTemplate())
                };
                // The binding path resolves against the day item set as this control's data
                // context, so it needs an Appointments collection.
                appointments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Appointments"));
                return appointments;
            });
        }

        // Seven equal columns, one per weekday.
        private static ITemplate<Panel?> CreateWeekDaysPanel()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var grid = new UniformGrid();
                // The column count is set at template priority, so a local value set on the grid
                // still overrides it.
                grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
                return grid;
            });
        }

        // One day column: heading, date line and the day's events.
        private static IDataTemplate CreateDayTemplate(IDataTemplate eventTemplate)
        {
            // The day and scope arguments go unused; the controls below get their text and items
            // only through bindings.
            return new FuncDataTemplate<object>((day, scope) =>
            {
                var dayName = new TextBlock
                {
                    Margin = new Thickness(5, 0, 5, 10),
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                dayName.Bind(TextBlock.TextProperty, new Binding("WeekDay"));

                var dayNumber = new TextBlock
                {
                    FontSize = 16,
                    Margin = new Thickness(5, 0, 5, 10),
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                dayNumber.Bind(TextBlock.TextProperty, new Binding("Day"));

                var events = new ItemsControl
                {
                    ItemTemplate = eventTemplate
                };
                events.Bind(ItemsControl.ItemsSourceProperty, new Binding("Events"));
                // Each event is wrapped in a ContentPresenter container; stretching these makes
                // events fill the column width instead of shrinking to their content.
                events.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
                {
                    Setters =
                    {
                        new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
                    }
                });

                return new StackPanel
                {
                    Spacing = 5,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Children = { dayName, dayNumber, events }
                };
            });
        }
    }
}
