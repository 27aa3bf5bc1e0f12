/*
 * Builds one appointment entry for a month calendar in code: a compact row with an accent bar,
 * title, time range and status, and an attached flyout card showing the title and start and end
 * dates. The row and card fields bind to Title, StartDate, EndDate and Status through the data
 * context. The card header instead reaches up the logical tree to an enclosing CalendarView for
 * its SelectedNode. Converters and the clock geometry are looked up by key when the item is built.
 * Theme colors are bound through resource observables, so they follow later resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RalmeRex.Views;

public partial class CalendarMonthView : UserControl
{
    private Control CreateAppointmentItem()
    {
        // The alpha-zero white background makes the whole row hit-testable, so presses on empty
        // space between the texts still raise PointerPressed.
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        border.PointerPressed += OffcanvasAppointment_PointerPressed;

        // The header text binds to the nearest CalendarView ancestor's DataContext.SelectedNode,
        // not to the appointment. The explicit cast throws if the converter key resolves to
        // something that is not an IValueConverter.
        var headerBorder = new Border
        {
            [Grid.RowProperty] = 0,
            Padding = new Thickness(15, 10, 25, 10),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DataContext.SelectedNode")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(CalendarView),
                        Tree = TreeType.Logical
                    },
                    Converter = (IValueConverter?)this.FindResource("TreeNodeToTitleConverter")
                }
            }
        };
        // Binding through the resource lets the header color track the current theme value instead
        // of a brush fixed at creation.
        BindResource(headerBorder, Border.BackgroundProperty, "SystemAltHighColor");

        var contentStack = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Spacing = 10,
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    FontSize = 18,
                    Margin = new Thickness(5, 0, 5, 10)
                },
                CreateSeparator(),
                CreateDateRow("StartDate", "Start Date"),
                CreateSeparator(),
                CreateDateRow("EndDate", "End Date")
            }
        };

        // The header row sizes to its text, and the content row takes whatever height remains.
        var cardGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { headerBorder, contentStack }
        };
        BindResource(cardGrid, Panel.BackgroundProperty, "SystemChromeLowColor");

        // The path starts at the origin, draws to (0,40), then to (20,20), and closes. This makes
        // a triangle 20 wide and 40 tall whose tip points right.
        var arrow = new Path
        {
            Data = Geometry.Parse("L 0 40 L 20 20 Z"),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 }
        };
        BindResource(arrow, Shape.FillProperty, "SystemChromeLowColor");

        // With the card placed to the left of the row, the arrow is stacked after the card. It
        // therefore sits on the card's right edge, pointing back at the row.
        var flyout = new Flyout
        {
            Placement = PlacementMode.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        // ClipToBounds makes the rounded corners also cut the header's and grid's
                        // square backgrounds.
                        CornerRadius = new CornerRadius(5),
                        ClipToBounds = true,
                        Child = cardGrid
                    },
                    arrow
                }
            }
        };

        // Attaching does not open the flyout; it appears only when FlyoutBase.ShowAttachedFlyout
        // is called for this border.
        FlyoutBase.SetAttachedFlyout(border, flyout);

        // A 4 by 40 bar in the Auto column, filled with the accent color.
        var accentPanel = new Panel
        {
            [Grid.ColumnProperty] = 0,
            Width = 4,
            Height = 40,
            Margin = new Thickness(5, 0)
        };
        BindResource(accentPanel, Panel.BackgroundProperty, "SystemAccentColor");

        var titlePanel = new StackPanel
        {
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    Classes = { "NoWrapEllipses" }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new MultiBinding
                    {
                        Converter = (IMultiValueConverter?)this.FindResource("DateTimeToTimeRangeConverter"),
                        Bindings =
                        {
                            new Binding("StartDate"),
                            new Binding("EndDate")
                        }
                    },
                    Classes = { "NoWrapEllipses" },
                    FontSize = 12,
                    Opacity = 0.8
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Status"),
                    Classes = { "NoWrapEllipses" },
                    FontSize = 11,
                    Opacity = 0.6
                }
            }
        };

        var contentPanel = new Grid
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(15, 0, 0, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { titlePanel }
        };

        // The Auto column keeps the bar at its own width, and the star column gives the texts the
        // remaining width. The 3-unit vertical margin separates stacked entries.
        border.Child = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children = { accentPanel, contentPanel }
        };

        return border;
    }

    /// <summary>
    /// An opaque mid-gray hairline at 0.8 opacity. It is static because it needs no resource
    /// lookup.
    /// </summary>
    private static Panel CreateSeparator()
    {
        return new Panel
        {
            Height = 0.5,
            Background = new ImmutableSolidColorBrush(0xFF808080),
            Opacity = 0.8
        };
    }

    /// <summary>
    /// Returns a dimmed row holding a clock icon, the value at the given binding path formatted by
    /// the converter, and a fixed caption. For example, ("EndDate", "End Date") shows the formatted
    /// EndDate followed by "End Date".
    /// </summary>
    private StackPanel CreateDateRow(string path, string label)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(5),
            Opacity = 0.7,
            Children =
            {
                new PathIcon
                {
                    // The as-cast yields null when the key is missing or is not a Geometry,
                    // leaving the icon empty instead of throwing.
                    Data = this.FindResource("ClockRegular") as Geometry,
                    Width = 14,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(path)
                    {
                        Converter = (IValueConverter?)this.FindResource("DateTimeToStringConverter")
                    },
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = label,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                }
            }
        };
    }

    /// <summary>
    /// The observable is taken from the target control itself, so the key is resolved from that
    /// control's resource scope. Each value it emits passes through ToBrush before reaching the
    /// property.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key, ToBrush));
    }

    private static object? ToBrush(object? value)
    {
        // Brush properties need an IBrush, so a Color resource is wrapped in a solid brush. Any
        // other value, such as an existing brush or null, passes through unchanged.
        return value is Color color ? new ImmutableSolidColorBrush(color) : value;
    }
}
