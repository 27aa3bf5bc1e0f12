/*
 * Builds one all-day event entry for the month view entirely in code. The entry is a row with an
 * accent bar, the event's bound subject and an "(All day)" tag, and it has an attached flyout card
 * that repeats the subject and adds the converted date. The row's bindings ("Subject", "Date")
 * resolve against whatever DataContext the returned control receives. The card's header title
 * instead walks up the logical tree to a CalendarView and reads its DataContext.SelectedNode.
 * Pointer presses on the row are routed to OffcanvasEvent_PointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using System;

namespace RalmeRex.Views;

public partial class CalendarMonthView : UserControl
{
    /// <summary>
    /// Each call returns a new, independent control tree, so one instance is needed per event
    /// shown.
    /// </summary>
    private Control BuildAllDayEventItem()
    {
        // A fully transparent brush still makes the whole border hit-testable, whereas a null
        // background would let presses on empty areas fall through.
        var root = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        // Direct plus Bubble means the handler fires for presses on the border itself and for
        // presses that bubble up from the text and bar inside it, but not in the tunnel phase.
        root.AddHandler(InputElement.PointerPressedEvent, OffcanvasEvent_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var flyoutPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            MaxWidth = 100
        };
        // The card comes before the arrow in the horizontal panel, so with left placement the
        // arrow sits on the card's right edge, facing the row.
        var flyout = new Flyout
        {
            Placement = PlacementMode.Left,
            Content = flyoutPanel
        };

        // ClipToBounds keeps the header's background inside the rounded corners.
        var card = new Border
        {
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true
        };
        flyoutPanel.Children.Add(card);

        var cardGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        card.Child = cardGrid;
        BindResource(cardGrid, Panel.BackgroundProperty, "SystemChromeLowColor");

        var header = new Border
        {
            Padding = new Thickness(15, 10, 25, 10)
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "SystemAltHighColor");
        cardGrid.Children.Add(header);

        var headerText = new TextBlock();
        // If no CalendarView ancestor exists in the logical tree, this binding has no source; if
        // the converter resource is missing, the cast yields null and the binding runs without a
        // converter.
        headerText.Bind(TextBlock.TextProperty, new Binding("DataContext.SelectedNode")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(CalendarView), Tree = TreeType.Logical },
            Converter = this.FindResource("TreeNodeToTitleConverter") as IValueConverter
        });
        header.Child = headerText;

        var details = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(20)
        };
        Grid.SetRow(details, 1);
        cardGrid.Children.Add(details);

        var subjectText = new TextBlock
        {
            FontSize = 18,
            Margin = new Thickness(5, 0, 5, 10)
        };
        subjectText.Bind(TextBlock.TextProperty, new Binding("Subject"));
        details.Children.Add(subjectText);

        // A half-unit-high grey panel serves as a divider line between the subject and the time
        // row.
        details.Children.Add(new Panel
        {
            Height = 0.5,
            Background = new ImmutableSolidColorBrush(0xFF808080u),
            Opacity = 0.8
        });

        var timeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(5),
            Opacity = 0.7
        };
        details.Children.Add(timeRow);

        timeRow.Children.Add(new PathIcon
        {
            Data = this.FindResource("ClockRegular") as Geometry,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center
        });

        var startText = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        startText.Bind(TextBlock.TextProperty, new Binding("Date")
        {
            Converter = this.FindResource("DateToStringConverter") as IValueConverter
        });
        timeRow.Children.Add(startText);

        timeRow.Children.Add(new TextBlock
        {
            Text = "(All day)",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        });

        // The path runs from 0,0 to 0,40 to 20,20 and closes, giving a right-pointing triangle 20
        // wide and 40 tall. It shares the card body's fill key so the two read as one shape.
        var arrow = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("L 0 40 L 20 20 Z")
        };
        BindResource(arrow, Avalonia.Controls.Shapes.Shape.FillProperty, "SystemChromeLowColor");
        arrow.VerticalAlignment = VerticalAlignment.Center;
        // A scale of 1,1 is the identity, so the arrow renders unchanged.
        arrow.RenderTransform = new ScaleTransform(1, 1);
        flyoutPanel.Children.Add(arrow);

        // The flyout is only attached here; it appears when FlyoutBase.ShowAttachedFlyout is
        // called for root.
        FlyoutBase.SetAttachedFlyout(root, flyout);

        var content = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        root.Child = content;

        var accentBar = new Panel
        {
            Width = 4
        };
        Grid.SetColumn(accentBar, 0);
        BindResource(accentBar, Panel.BackgroundProperty, "SystemAccentColor");
        // The bar is 4 wide with 5 on each side, so the Auto column is 14 wide. The 40 height plus
        // the grid's 3+3 margin makes the row at least 46 tall.
        accentBar.Height = 40;
        accentBar.Margin = new Thickness(5, 0, 5, 0);
        content.Children.Add(accentBar);

        // In the *,Auto columns the "(All day)" tag takes its natural width and the subject gets
        // whatever space remains.
        var titleGrid = new Grid
        {
            Margin = new Thickness(15, 0, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleGrid, 1);
        content.Children.Add(titleGrid);

        var titleText = new TextBlock();
        Grid.SetColumn(titleText, 0);
        titleText.Classes.Add("NoWrapEllipses");
        titleText.Bind(TextBlock.TextProperty, new Binding("Subject"));
        titleText.HorizontalAlignment = HorizontalAlignment.Left;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        titleGrid.Children.Add(titleText);

        var allDayText = new TextBlock();
        Grid.SetColumn(allDayText, 1);
        allDayText.Classes.Add("NoWrapEllipses");
        allDayText.Text = "(All day)";
        allDayText.FontSize = 14;
        allDayText.Opacity = 0.6;
        allDayText.HorizontalAlignment = HorizontalAlignment.Center;
        allDayText.VerticalAlignment = VerticalAlignment.Center;
        allDayText.Margin = new Thickness(0, 0, 10, 0);
        titleGrid.Children.Add(allDayText);

        return root;
    }

}
