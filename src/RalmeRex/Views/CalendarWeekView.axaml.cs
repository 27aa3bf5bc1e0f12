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
        // Seven equal columns, one per weekday.
        private static ITemplate<Panel?> CreateWeekDaysPanel()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var grid = new UniformGrid();
                grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
                return grid;
            });
        }

        // One day column: heading, date line and the day's events.
        private static IDataTemplate CreateDayTemplate(IDataTemplate eventTemplate)
        {
            return new FuncDataTemplate<object>((day, scope) =>
            {
                var dayName = new TextBlock
                {
                    Margin = new Thickness(5, 0, 5, 10),
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                dayName.Bind(TextBlock.TextProperty, new Binding("DayName"));

                var dayNumber = new TextBlock
                {
                    FontSize = 16,
                    Margin = new Thickness(5, 0, 5, 10),
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                dayNumber.Bind(TextBlock.TextProperty, new Binding("DayNumber"));

                var events = new ItemsControl
                {
                    ItemTemplate = eventTemplate
                };
                events.Bind(ItemsControl.ItemsSourceProperty, new Binding("Events"));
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
