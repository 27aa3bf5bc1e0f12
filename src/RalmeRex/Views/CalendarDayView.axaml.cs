using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalmeRex.ViewModels;
using System;

namespace RalmeRex.Views;

public partial class CalendarDayView : UserControl
{
    /// <summary>
    /// Builds one event card for the day view, with a details flyout attached to it. Subject and
    /// Date bindings resolve against whatever DataContext the card inherits, so a single builder
    /// serves every item. FindResource lookups return null when a key is missing, and the "as"
    /// casts then leave the icon, converter or geometry empty instead of throwing.
    /// </summary>
    private Control BuildEventItem()
    {
        var item = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 5)
        };
        // The card sits in the second column of the grid it is placed into; column 0 is left to
        // other content.
        Grid.SetColumn(item, 1);
        BindResourceBrush(item, Border.BackgroundProperty, "SystemBaseLowColor");
        // With Direct and Bubble routing, presses on the card itself and presses that bubble up
        // from the title or repeat icon both reach Event_PointerPressed.
        item.AddHandler(PointerPressedEvent, Event_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Popup with the appointment details
        var headerText = new TextBlock();
        // Walking the logical tree up to the enclosing CalendarView lets the header show that
        // view's SelectedNode, converted to a title, rather than a property of the event.
        headerText.Bind(TextBlock.TextProperty, new Binding("DataContext.SelectedNode")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(CalendarView),
                Tree = TreeType.Logical
            },
            Converter = this.FindResource("TreeNodeToTitleConverter") as IValueConverter
        });

        var header = new Border
        {
            Padding = new Thickness(15, 10, 25, 10),
            Child = headerText
        };
        Grid.SetRow(header, 0);
        BindResourceBrush(header, Border.BackgroundProperty, "SystemAltHighColor");

        var subject = new TextBlock
        {
            FontSize = 18,
            Margin = new Thickness(5, 0, 5, 10)
        };
        // The tooltip repeats the subject because the NoWrapEllipses class can cut off long
        // subjects.
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        subject.Bind(ToolTip.TipProperty, new Binding("Subject"));
        subject.Classes.Add("NoWrapEllipses");

        var separator = new Panel
        {
            Height = 0.5,
            Background = new ImmutableSolidColorBrush(0xFF808080),
            Opacity = 0.8
        };

        var clockIcon = new PathIcon
        {
            Data = this.FindResource("ClockRegular") as Geometry,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center
        };

        var startText = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        startText.Bind(TextBlock.TextProperty, new Binding("Date")
        {
            Converter = this.FindResource("DateToStringConverter") as IValueConverter
        });

        var allDayText = new TextBlock
        {
            Text = "(All day)",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };

        var timeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(5),
            Opacity = 0.7
        };
        timeRow.Children.Add(clockIcon);
        timeRow.Children.Add(startText);
        timeRow.Children.Add(allDayText);

        var body = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(20)
        };
        Grid.SetRow(body, 1);
        body.Children.Add(subject);
        body.Children.Add(separator);
        body.Children.Add(timeRow);

        var detailsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(1, GridUnitType.Star)
            }
        };
        BindResourceBrush(detailsGrid, Panel.BackgroundProperty, "SystemChromeLowColor");
        detailsGrid.Children.Add(header);
        detailsGrid.Children.Add(body);

        var details = new Border
        {
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            MaxWidth = 330,
            Child = detailsGrid
        };

        // The path runs from (0,0) to (0,40) to (20,20) and closes, giving a triangle 20 wide and
        // 40 tall that points right. The flyout opens to the left of the card, so the arrow sits
        // on the details' right edge and points at the card.
        var arrow = new Path
        {
            Data = Geometry.Parse("L 0 40 L 20 20 Z"),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 }
        };
        // The arrow uses the same brush key as detailsGrid, so it reads as part of the panel.
        BindResourceBrush(arrow, Shape.FillProperty, "SystemChromeLowColor");

        var flyoutContent = new StackPanel { Orientation = Orientation.Horizontal };
        flyoutContent.Children.Add(details);
        flyoutContent.Children.Add(arrow);

        var flyout = new Flyout
        {
            Placement = PlacementMode.Left,
            Content = flyoutContent
        };
        // Attaching the flyout to the card lets FlyoutBase.ShowAttachedFlyout open it from the
        // card without holding a separate reference.
        FlyoutBase.SetAttachedFlyout(item, flyout);

        // Card shown in the day
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Subject"));

        var repeatIcon = new PathIcon
        {
            Data = this.FindResource("ArrowRepeatAllRegular") as Geometry,
            Width = 14,
            Margin = new Thickness(10, 0, 0, 0),
            Opacity = 0.8
        };

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(title);
        content.Children.Add(repeatIcon);
        item.Child = content;

        return item;
    }

    /// <summary>
    /// Resolves a resource by key from the target's position in the tree and keeps the property in
    /// sync as the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResourceBrush(StyledElement target, AvaloniaProperty property, string key)
    {
        // A Color resource cannot be assigned to a brush property, so it is wrapped in an
        // ImmutableSolidColorBrush. Any other value, such as a resource that is already a brush,
        // is passed through unchanged.
        target.Bind(property, target.GetResourceObservable(key,
            value => value is Color color ? new ImmutableSolidColorBrush(color) : value));
    }
}
