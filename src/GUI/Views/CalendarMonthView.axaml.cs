using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace RalmeRex.Views;

public partial class CalendarMonthView : UserControl
{
    private static void PopulateTrampoline(CalendarMonthView view)
    {
        if (ayl != null)
        {
            ayl(view);
            return;
        }
        ayp(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private partial class XamlClosure_9
    {
        // Items panel of the month grid: seven days per row.
        public static object Build_1(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
            return grid;
        }

        // Template of a single day cell.
        public static object Build_2(IServiceProvider serviceProvider)
        {
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            var root = (CalendarMonthView)rootProvider!.RootObject;

            var cell = new Border
            {
                BorderThickness = new Thickness(0.5),
                Background = Brushes.Transparent
            };
            cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
            cell.PointerPressed += root.ToggleOffCanvas_PointerPressed;

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            cell.Child = layout;

            var dayText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5)
            };
            Grid.SetRow(dayText, 0);
            dayText.Bind(TextBlock.TextProperty, new Binding("DayNumber"));
            layout.Children.Add(dayText);

            var entriesGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(entriesGrid, 1);
            layout.Children.Add(entriesGrid);

            var visibleEntries = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_3(serviceProvider))
            };
            Grid.SetRow(visibleEntries, 0);
            visibleEntries.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleEvents"));
            entriesGrid.Children.Add(visibleEntries);

            var overflowBorder = new Border
            {
                Padding = new Thickness(3),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Gray,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetRow(overflowBorder, 1);
            overflowBorder.Bind(Visual.IsVisibleProperty, new Binding("HasMoreEvents"));
            overflowBorder.PointerPressed += root.OverflowBorder_PointerPressed;
            entriesGrid.Children.Add(overflowBorder);

            var overflowText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            overflowText.Bind(TextBlock.TextProperty, new Binding("MoreEventsText"));
            overflowBorder.Child = overflowText;

            var events = new ItemsControl
            {
                ItemTemplate = new DataTemplate()
            };
            Grid.SetRow(events, 1);
            events.Bind(ItemsControl.ItemsSourceProperty, new Binding("Events"));
            layout.Children.Add(events);

            return cell;
        }
    }
}
