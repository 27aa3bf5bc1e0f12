/*
 * Builds the whole week-view visual tree in code and sets it as the control's content.
 * `BuildLayout` first adds styles, then a navigation bar whose buttons and week label bind to
 * commands and `CurrentDate` on the data context. It then adds a header row of days and a 25-row
 * schedule grid holding hour labels, divider lines and one templated column per day. Header and
 * day items share a presenter style that sizes each day from the outer scroller's width, so
 * headers stay aligned with their columns. Converters and icon geometries are looked up by key
 * through `FindStaticResource`, which tries the view's resources before the application's.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace RalmeRex.Views;

public partial class CalendarWeekView : UserControl
{
    /// <summary>
    /// Order matters at the end: both scrollers are registered in the local name scope, and only
    /// then is the scope attached to the view and completed, so they can be found by name
    /// afterwards.
    /// </summary>
    private static void BuildLayout(CalendarWeekView view)
    {
        var nameScope = new NameScope();

        // Time labels placed in the schedule grid opt into this style through the "timeSlot"
        // class; the other styles here match on type or class in the same way.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("timeSlot"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 10, 0)),
                new Setter(Visual.OpacityProperty, 0.8)
            }
        });

        view.Styles.Add(new Style(x => x.OfType<Border>().Class("appointment"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD6E0F5)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF4A90E2)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Decorator.PaddingProperty, new Thickness(10)),
                new Setter(Layoutable.MarginProperty, new Thickness(5))
            }
        });

        // Applies to any flyout opened inside this view, keeping the presenter transparent and
        // unpadded so the content supplies its own look.
        view.Styles.Add(new Style(x => x.OfType<FlyoutPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(Visual.ClipToBoundsProperty, true),
                new Setter(Layoutable.MaxWidthProperty, 350d),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition
                    {
                        // Fades flyout opacity over 200 ms instead of switching it at once.
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200)
                    }
                })
            }
        });

        // Navigation bar
        var todayButton = new Button
        {
            Margin = new Thickness(10, 5, 10, 5),
            Padding = new Thickness(5),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0.5),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    CreateIcon(view, "CalendarTodayRegular"),
                    new TextBlock { Text = "Today", VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        // The relative path resolves against the view's data context, so the command property must
        // exist there for the button to act; the other command bindings below work the same way.
        todayButton.Bind(Button.CommandProperty, new Binding("TodayCommand"));

        var previousButton = new Button
        {
            Margin = new Thickness(5),
            Padding = new Thickness(5),
            Background = Brushes.Transparent,
            Content = CreateIcon(view, "ChevronDownRegular")
        };
        previousButton.Bind(Button.CommandProperty, new Binding("PreviousWeekCommand"));

        var weekRangeText = new TextBlock
        {
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Text shows `CurrentDate` passed through the converter; if the key is missing, the `as`
        // cast yields null and the raw value is bound unconverted.
        weekRangeText.Bind(TextBlock.TextProperty, new Binding("CurrentDate")
        {
            Converter = FindStaticResource(view, "DayToWeekStringConverter") as IValueConverter
        });

        var nextButton = new Button
        {
            Margin = new Thickness(5),
            Padding = new Thickness(5),
            Background = Brushes.Transparent,
            Content = CreateIcon(view, "ChevronUpRegular")
        };
        nextButton.Bind(Button.CommandProperty, new Binding("NextWeekCommand"));

        var navigationPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { todayButton, previousButton, weekRangeText, nextButton }
        };
        // Goes in the "Auto" column of the inner grid, so the bar is only as wide as its buttons
        // and the star column takes the remaining width.
        Grid.SetColumn(navigationPanel, 0);

        var navigationBorder = new Border
        {
            Padding = new Thickness(5),
            CornerRadius = new CornerRadius(5),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { navigationPanel }
            }
        };
        Grid.SetRow(navigationBorder, 0);

        // Week view
        var weekViewScroller = new ScrollViewer
        {
            Name = "WeekViewScroller",
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Registered so the scroller can later be found by name in the scope attached to the view.
        nameScope.Register("WeekViewScroller", weekViewScroller);
        Grid.SetRow(weekViewScroller, 1);

        // Day header row
        var weekNumberText = new TextBlock
        {
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Same source as the range label, but converted into a week number shown under the "Week"
        // caption.
        weekNumberText.Bind(TextBlock.TextProperty, new Binding("CurrentDate")
        {
            Converter = FindStaticResource(view, "DateToWeekNumberConverter") as IValueConverter
        });

        var weekLabelPanel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(10, 5, 10, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Week", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center },
                weekNumberText
            }
        };
        Grid.SetRow(weekLabelPanel, 0);
        Grid.SetColumn(weekLabelPanel, 0);

        // One header per entry in `CalendarDays`, spanning the seven day columns that follow the
        // week label column.
        var dayHeaders = new ItemsControl
        {
            ItemsPanel = CreateDayHeaderPanelTemplate(),
            ItemTemplate = CreateDayHeaderItemTemplate(view)
        };
        Grid.SetRow(dayHeaders, 0);
        Grid.SetColumn(dayHeaders, 1);
        Grid.SetColumnSpan(dayHeaders, 7);
        dayHeaders.Bind(ItemsControl.ItemsSourceProperty, new Binding("CalendarDays"));
        // Passing true gives headers left alignment and padding on top of the shared width rules.
        dayHeaders.Styles.Add(CreateDayPresenterStyle(view, weekViewScroller, true));

        var dayHeaderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { weekLabelPanel, dayHeaders }
        };
        Grid.SetRow(dayHeaderGrid, 0);
        // Bound to an observable rather than set once, so the background follows the theme brush
        // whenever the resource changes.
        dayHeaderGrid.Bind(Panel.BackgroundProperty, dayHeaderGrid.GetResourceObservable("ThemeBackgroundBrush"));

        // Hourly schedule
        var scheduleGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Row 0 is a header row; hour h is placed in row h + 1, so the grid has 25 rows in all.
        scheduleGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int hour = 0; hour < 24; hour++)
        {
            // Fixed 60-pixel rows give a 1440-pixel day, 24 × 60, that scrolls inside the inner
            // scroller.
            scheduleGrid.RowDefinitions.Add(new RowDefinition(new GridLength(60, GridUnitType.Pixel)));
        }
        // Column 0 holds the time labels; columns 1 to 7 are the days.
        for (int column = 0; column < 8; column++)
        {
            scheduleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // One bottom-aligned 0.5-pixel line per row, header included, drawn across all eight
        // columns.
        for (int row = 0; row < 25; row++)
        {
            var horizontalLine = new Panel
            {
                Background = Brushes.LightGray,
                Height = 0.5,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetRow(horizontalLine, row);
            Grid.SetColumn(horizontalLine, 0);
            Grid.SetColumnSpan(horizontalLine, 8);
            scheduleGrid.Children.Add(horizontalLine);
        }

        // A left edge on column 0 plus right edges on columns 0 to 6 separate the label column
        // from the days and the days from each other.
        scheduleGrid.Children.Add(CreateVerticalLine(0, HorizontalAlignment.Left));
        for (int column = 0; column < 7; column++)
        {
            scheduleGrid.Children.Add(CreateVerticalLine(column, HorizontalAlignment.Right));
        }

        for (int hour = 0; hour < 24; hour++)
        {
            // Converts to 12-hour form: hour 0 gives 12, hour 13 gives 1 and hour 12 gives 12, so
            // 0 reads "12:00 AM" and 12 reads "12:00 PM".
            var displayHour = hour % 12 == 0 ? 12 : hour % 12;
            var timeSlot = new TextBlock
            {
                Text = $"{displayHour}:00 {(hour < 12 ? "AM" : "PM")}"
            };
            timeSlot.Classes.Add("timeSlot");
            Grid.SetRow(timeSlot, hour + 1);
            Grid.SetColumn(timeSlot, 0);
            scheduleGrid.Children.Add(timeSlot);
        }

        for (int row = 1; row <= 24; row++)
        {
            // Four equal rows inside a 60-pixel hour are 15 pixels each, so the grid lines mark
            // quarter hours.
            var quarterGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("*,*,*,*"),
                ShowGridLines = true
            };
            Grid.SetRow(quarterGrid, row);
            Grid.SetColumn(quarterGrid, 1);
            Grid.SetColumnSpan(quarterGrid, 7);
            scheduleGrid.Children.Add(quarterGrid);
        }

        // Added after the lines and labels, so the day columns and their appointments draw on top
        // of the grid.
        var dayColumns = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ItemsPanel = CreateDayColumnPanelTemplate(),
            ItemTemplate = CreateDayColumnItemTemplate(view)
        };
        Grid.SetRow(dayColumns, 1);
        Grid.SetColumn(dayColumns, 1);
        Grid.SetColumnSpan(dayColumns, 7);
        // Spans all 24 hour rows, so one item template covers a whole day from top to bottom.
        Grid.SetRowSpan(dayColumns, 24);
        dayColumns.Bind(ItemsControl.ItemsSourceProperty, new Binding("CalendarDays"));
        // False leaves out the header-only setters; the width rules match those of the header row
        // above.
        dayColumns.Styles.Add(CreateDayPresenterStyle(view, weekViewScroller, false));
        scheduleGrid.Children.Add(dayColumns);

        // Vertical scrolling happens here, while the header grid sits outside this scroller in the
        // same parent grid, so day headers stay visible as hours scroll.
        var weekScheduleScroller = new ScrollViewer
        {
            Name = "WeekScheduleScroller",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = scheduleGrid
        };
        nameScope.Register("WeekScheduleScroller", weekScheduleScroller);
        Grid.SetRow(weekScheduleScroller, 1);

        // The outer scroller only scrolls horizontally, moving the headers and the schedule
        // together so the day columns stay aligned.
        weekViewScroller.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { dayHeaderGrid, weekScheduleScroller }
        };

        view.Content = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(5),
            Margin = new Thickness(0, 5, 0, 5),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { navigationBorder, weekViewScroller }
            }
        };

        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Targets every `ContentPresenter` inside the items control the style is added to, so each day
    /// item is sized from the width of `weekViewScroller`.
    /// </summary>
    private static Style CreateDayPresenterStyle(CalendarWeekView view, ScrollViewer weekViewScroller, bool isHeader)
    {
        var style = new Style(x => x.OfType<ContentPresenter>());

        // Minimum width is derived from the scroller's current width alone, so days cannot shrink
        // below a floor tied to the viewport.
        style.Setters.Add(new Setter(Layoutable.MinWidthProperty, new Binding("Bounds.Width")
        {
            Source = weekViewScroller,
            Converter = FindStaticResource(view, "WeekDayPercentageToMinWidthConverter") as IValueConverter
        }));

        if (isHeader)
        {
            style.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        }

        // Width comes from two inputs: the scroller width and each item's own `Percentage`, read
        // from the item's data context. The multi-value converter combines the two.
        style.Setters.Add(new Setter(Layoutable.WidthProperty, new MultiBinding
        {
            Converter = FindStaticResource(view, "WeekDayPercentageToWidthConverter") as IMultiValueConverter,
            Bindings =
            {
                new Binding("Bounds.Width") { Source = weekViewScroller },
                new Binding("Percentage")
            }
        }));

        if (isHeader)
        {
            style.Setters.Add(new Setter(ContentPresenter.PaddingProperty, new Thickness(5)));
        }

        return style;
    }

    /// <summary>
    /// Each line spans all 25 rows so it runs from the header row to the last hour; `alignment`
    /// picks which edge of `column` it sits on.
    /// </summary>
    private static Panel CreateVerticalLine(int column, HorizontalAlignment alignment)
    {
        var line = new Panel
        {
            Background = Brushes.LightGray,
            Width = 0.5,
            HorizontalAlignment = alignment
        };
        Grid.SetRow(line, 0);
        Grid.SetColumn(line, column);
        Grid.SetRowSpan(line, 25);
        return line;
    }

    /// <summary>
    /// If the key does not resolve to a `Geometry`, `Data` is null and the icon is empty rather
    /// than failing.
    /// </summary>
    private static PathIcon CreateIcon(CalendarWeekView view, string resourceKey)
    {
        return new PathIcon
        {
            Data = FindStaticResource(view, resourceKey) as Geometry,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Resources in the view's own tree take precedence; the application resources are the
    /// fallback. The method returns null when neither has the key or when no application exists.
    /// </summary>
    private static object? FindStaticResource(CalendarWeekView view, string key)
    {
        if (view.TryFindResource(key, out var value))
        {
            return value;
        }

        return Application.Current?.FindResource(key);
    }
}
