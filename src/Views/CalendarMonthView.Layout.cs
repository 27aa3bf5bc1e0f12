/*
 * Builds the month view's whole visual tree in code: a navigation bar and a seven-column month
 * grid, with a hidden side drawer over them that holds the selected day's all-day events and
 * appointments. InitializeComponent goes through PopulateTrampoline, which either hands the view
 * to populateOverride or calls BuildLayout with a service provider that exposes the view as its
 * root object. The day-cell templates in DayTemplates recover that root view from the provider, so
 * their pointer handlers and entry items come from the view instance. Every binding uses a path
 * against the inherited DataContext, and the named controls share one name scope that is completed
 * at the end.
 */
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
    /// <summary>
    /// Assigned in BuildLayout, so both stay null until InitializeComponent has run.
    /// </summary>
    private ListBox EventsListBox;
    private ListBox AppointmentsListBox;

    // Set only where another loader replaces the populate step; none here
    private static Action<CalendarMonthView>? populateOverride;

    private void InitializeComponent()
    {
        PopulateTrampoline(this);
    }

    /// <summary>
    /// Static, so a set populateOverride replaces the build step for every instance; BuildLayout is
    /// then never called and the two list box fields stay unassigned unless the override sets them.
    /// </summary>
    private static void PopulateTrampoline(CalendarMonthView view)
    {
        if (populateOverride != null)
        {
            populateOverride(view);
            return;
        }
        BuildLayout(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    // Month grid with its navigation bar, and the drawer (Offcanvas) with the selected day's events and appointments
    private static void BuildLayout(IServiceProvider serviceProvider, CalendarMonthView view)
    {
        // Wraps the provider so the day templates can resolve this view as
        // IRootObjectProvider.RootObject; the template lambdas capture this wrapper and reuse it
        // for every cell they create.
        var provider = new RootObjectServiceProvider(serviceProvider, view);
        var nameScope = new NameScope();

        var todayButton = new Button { Content = "Today", Margin = new Thickness(5) };
        // None of these bindings has a Source, so the command and text paths resolve against the
        // DataContext the view inherits.
        todayButton.Bind(Button.CommandProperty, new Binding("TodayCommand"));
        var previousButton = new Button { Content = "<", Margin = new Thickness(5) };
        previousButton.Bind(Button.CommandProperty, new Binding("PreviousMonthCommand"));
        var monthText = new TextBlock { Margin = new Thickness(5), VerticalAlignment = VerticalAlignment.Center };
        monthText.Bind(TextBlock.TextProperty, new Binding("CurrentMonthYear"));
        var nextButton = new Button { Content = ">", Margin = new Thickness(5) };
        nextButton.Bind(Button.CommandProperty, new Binding("NextMonthCommand"));
        var navigation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { todayButton, previousButton, monthText, nextButton }
        };

        var monthGrid = new ListBox
        {
            Name = "MonthViewListBox",
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)DayTemplates.BuildDaysPanel(provider)),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)DayTemplates.BuildDayCell(provider))
        };
        // Row 1 is the star row of the outer grid, so the month grid fills the height left below
        // the Auto-sized navigation row.
        Grid.SetRow(monthGrid, 1);
        nameScope.Register("MonthViewListBox", monthGrid);
        monthGrid.Bind(ItemsControl.ItemsSourceProperty, new Binding("CalendarDays"));
        // TwoWay, so a click in the grid writes SelectedDay back to the data context, which in
        // turn feeds the drawer's SelectedDay.Date, SelectedDay.Events and
        // SelectedDay.Appointments bindings.
        monthGrid.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDay") { Mode = BindingMode.TwoWay });
        monthGrid.SelectionChanged += view.MonthViewListBox_SelectionChanged;

        var backIcon = new Button { Content = "Back", Margin = new Thickness(5) };
        // Registered for the tunnel phase, so the handler sees the press before the Button
        // processes it on the way back up.
        backIcon.AddHandler(PointerPressedEvent, view.BackIcon_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        var dayText = new TextBlock { Margin = new Thickness(5), FontSize = 16 };
        // "{0:D}" is the current culture's long date pattern, so the header shows the full date of
        // the selected day.
        dayText.Bind(TextBlock.TextProperty, new Binding("SelectedDay.Date") { StringFormat = "{0:D}" });

        view.EventsListBox = new ListBox
        {
            Name = "EventsListBox",
            ItemTemplate = new FuncDataTemplate<object>((_, _) => view.BuildAllDayEventItem())
        };
        nameScope.Register("EventsListBox", view.EventsListBox);
        view.EventsListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedDay.Events"));
        view.EventsListBox.SelectionChanged += view.EventsListBox_SelectionChanged;

        view.AppointmentsListBox = new ListBox
        {
            Name = "AppointmentsListBox",
            ItemTemplate = new FuncDataTemplate<object>((_, _) => view.CreateAppointmentItem())
        };
        nameScope.Register("AppointmentsListBox", view.AppointmentsListBox);
        view.AppointmentsListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedDay.Appointments"));
        view.AppointmentsListBox.SelectionChanged += view.AppointmentsListBox_SelectionChanged;

        // Starts invisible and shifted right by 300 units, its own width, so it lies wholly
        // outside its slot; nothing in this method changes IsVisible or the transform afterwards.
        var offcanvas = new Border
        {
            Name = "Offcanvas",
            Width = 300,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            RenderTransform = new TranslateTransform(300, 0),
            Child = new StackPanel
            {
                Spacing = 5,
                Children = { backIcon, dayText, view.EventsListBox, view.AppointmentsListBox }
            }
        };
        // Spanning both rows and aligned right, it overlays the navigation bar and the grid
        // instead of taking space of its own, and being the last child it draws on top of them.
        Grid.SetRowSpan(offcanvas, 2);
        nameScope.Register("Offcanvas", offcanvas);
        // The brush comes from a resource observable, so it follows resource or theme changes
        // instead of being fixed at build time.
        offcanvas.Bind(Border.BackgroundProperty, offcanvas.GetResourceObservable("SystemControlBackgroundChromeMediumLowBrush"));

        view.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { navigation, monthGrid, offcanvas }
        };

        // Attaching the scope to the view is what lets name lookups on the view find the three
        // registered controls.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    private partial class DayTemplates
    {
        // Item of a calendar entry inside a day cell
        public static object BuildEntryItem(IServiceProvider serviceProvider)
        {
            // The null-forgiving access throws if the provider has no root object provider; the
            // wrapper from BuildLayout always supplies one.
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            return ((CalendarMonthView)rootProvider!.RootObject).BuildEventItem();
        }

        // Items panel of the month grid: seven days per row.
        public static object BuildDaysPanel(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Only the column count is fixed, so rows follow the item count: 35 days give five
            // rows, 42 give six. Template priority lets a local value override it.
            grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
            return grid;
        }

        // Template of a single day cell.
        public static object BuildDayCell(IServiceProvider serviceProvider)
        {
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            var root = (CalendarMonthView)rootProvider!.RootObject;

            var cell = new Border
            {
                BorderThickness = new Thickness(0.5),
                Background = Brushes.Transparent
            };
            cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
            // Cells are created once per day item, so each visible day adds its own subscription
            // to the view's handler.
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
            dayText.Bind(TextBlock.TextProperty, new Binding("Day"));
            layout.Children.Add(dayText);

            // Shown entries sit in its first row and the overflow badge in its second, the pair
            // centred vertically in the cell's star row.
            var entriesGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(entriesGrid, 1);
            layout.Children.Add(entriesGrid);

            var visibleEntries = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildEntryItem(serviceProvider))
            };
            Grid.SetRow(visibleEntries, 0);
            visibleEntries.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleItems"));
            entriesGrid.Children.Add(visibleEntries);

            var overflowBorder = new Border
            {
                Padding = new Thickness(3),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Gray,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetRow(overflowBorder, 1);
            overflowBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowOverflow"));
            // A press on the badge also bubbles up to the cell's ToggleOffCanvas_PointerPressed
            // handler unless OverflowBorder_PointerPressed marks it handled.
            overflowBorder.PointerPressed += root.OverflowBorder_PointerPressed;
            entriesGrid.Children.Add(overflowBorder);

            var overflowText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            overflowText.Bind(TextBlock.TextProperty, new Binding("OverflowText"));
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
