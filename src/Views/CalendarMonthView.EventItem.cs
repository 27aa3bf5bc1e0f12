/*
 * Builds, in code, the controls for one calendar entry in a month day cell: a coloured item
 * showing the entry's subject, plus a details card attached to it as a flyout. Per-entry values
 * come from bindings with no path, which bind the whole DataContext (the entry object). Converters
 * looked up by resource key then derive the colour, subject, dates and whether the entry is an
 * event or an appointment. BuildEventItem takes its flyout content from BuildEventDetails, which
 * uses CreateConverterDateRow for each date line. Theme colours go through DynamicBrush, so they
 * follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RalmeRex.ViewModels;
using System;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace RalmeRex.Views;

public partial class CalendarMonthView : UserControl
{
    // Item shown for a calendar entry inside a day cell, with its details popup attached
    private Border BuildEventItem()
    {
        var item = new Border
        {
            Padding = new Thickness(3),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(3)
        };
        Grid.SetRow(item, 0);
        item.Bind(Border.BackgroundProperty, ItemBinding("ObjectToColorConverter"));
        // The flyout below is only attached, never opened here; opening it is left to this
        // PointerPressed handler.
        item.PointerPressed += EventPopup_PointerPressed;

        var flyout = new Flyout
        {
            Placement = PlacementMode.Left,
            Content = BuildEventDetails()
        };
        // Storing the flyout as the item's attached flyout lets
        // FlyoutBase.ShowAttachedFlyout(item) find and open it later.
        FlyoutBase.SetAttachedFlyout(item, flyout);

        var subject = new TextBlock();
        subject.Bind(TextBlock.TextProperty, ItemBinding("ObjectToSubjectConverter"));
        subject.Bind(ToolTip.TipProperty, ItemBinding("ObjectToSubjectConverter"));
        item.Child = subject;

        return item;
    }

    // Popup card with the folder title and the entry's details, plus a pointer towards the item
    private StackPanel BuildEventDetails()
    {
        var title = new TextBlock();
        // Unlike the entry bindings, this one walks up to the nearest CalendarView ancestor and
        // reads its DataContext.SelectedNode, so the card's header shows the selected folder's
        // title rather than anything from the entry.
        title.Bind(TextBlock.TextProperty, new Binding("DataContext.SelectedNode")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(CalendarView) },
            Converter = FindConverter("TreeNodeToTitleConverter")
        });

        var titleBorder = new Border
        {
            Padding = new Thickness(15, 10, 25, 10),
            Child = title
        };
        Grid.SetRow(titleBorder, 0);
        titleBorder.Bind(Border.BackgroundProperty, DynamicBrush("SystemAltHighColor"));

        var eventSubject = new TextBlock
        {
            FontSize = 18,
            Margin = new Thickness(5, 0, 5, 10)
        };
        eventSubject.Bind(TextBlock.TextProperty, ItemBinding("ObjectToSubjectConverter"));
        eventSubject.Bind(ToolTip.TipProperty, ItemBinding("ObjectToSubjectConverter"));
        eventSubject.Classes.Add("NoWrapEllipses");

        var eventPanel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(20)
        };
        Grid.SetRow(eventPanel, 0);
        // Both panels sit in the same body grid, in rows 0 and 1, and their visibility converters
        // pick which one shows. If both return false the body is empty; if both return true they
        // stack.
        eventPanel.Bind(Visual.IsVisibleProperty, ItemBinding("ObjectToIsEventBoolConverter"));
        eventPanel.Children.Add(eventSubject);
        eventPanel.Children.Add(CreateSeparator());
        eventPanel.Children.Add(CreateConverterDateRow("EventDateToStringConverter", "(All day)"));

        var appointmentSubject = new TextBlock
        {
            FontSize = 18,
            Margin = new Thickness(5, 0, 5, 10)
        };
        appointmentSubject.Bind(TextBlock.TextProperty, ItemBinding("ObjectToSubjectConverter"));

        var appointmentPanel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(20)
        };
        Grid.SetRow(appointmentPanel, 1);
        appointmentPanel.Bind(Visual.IsVisibleProperty, ItemBinding("ObjectToIsAppointmentConverter"));
        appointmentPanel.Children.Add(appointmentSubject);
        appointmentPanel.Children.Add(CreateSeparator());
        appointmentPanel.Children.Add(CreateConverterDateRow("StartDateToStringConverter", "Start Date"));
        appointmentPanel.Children.Add(CreateSeparator());
        appointmentPanel.Children.Add(CreateConverterDateRow("EndDateToStringConverter", "End Date"));

        // With Auto rows, the row of a hidden panel collapses to zero height, so the visible panel
        // is not pushed down.
        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(body, 1);
        body.Children.Add(eventPanel);
        body.Children.Add(appointmentPanel);

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        content.Bind(Panel.BackgroundProperty, DynamicBrush("SystemChromeLowColor"));
        content.Children.Add(titleBorder);
        content.Children.Add(body);

        // ClipToBounds keeps the square-cornered title background from painting past the rounded
        // corners.
        var card = new Border
        {
            CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            MaxWidth = 330,
            Child = content
        };

        // The path runs (0,0) to (0,40) to (20,20) and closes: a triangle with its flat edge
        // against the card and its tip 20 px to the right. Because the flyout opens to the left of
        // the item, the tip points at the item.
        var pointer = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("L 0 40 L 20 20 Z"),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform(1, 1)
        };
        pointer.Bind(Shape.FillProperty, DynamicBrush("SystemChromeLowColor"));

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        details.Children.Add(card);
        details.Children.Add(pointer);

        return details;
    }

    // Clock icon, a date text and a caption in one row
    private StackPanel CreateConverterDateRow(string converterKey, string caption)
    {
        // If "ClockRegular" is missing or is not a Geometry, the as-cast yields null and the icon
        // draws nothing.
        var icon = new PathIcon
        {
            Data = this.FindResource("ClockRegular") as Geometry,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center
        };

        var date = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        date.Bind(TextBlock.TextProperty, ItemBinding(converterKey));

        var label = new TextBlock
        {
            Text = caption,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(5),
            Opacity = 0.7
        };
        row.Children.Add(icon);
        row.Children.Add(date);
        row.Children.Add(label);

        return row;
    }

    private IValueConverter? FindConverter(string key)
    {
        // Returns null when the key is missing or the resource is not an IValueConverter. A
        // binding with a null converter passes the entry object through unchanged.
        return this.FindResource(key) as IValueConverter;
    }

    private Binding ItemBinding(string converterKey)
    {
        // Without a Path, the binding's source value is the DataContext itself, so each converter
        // receives the whole entry.
        return new Binding { Converter = FindConverter(converterKey) };
    }

    private IObservable<object?> DynamicBrush(string key)
    {
        // The theme keys used here hold Colors, but Background and Fill need brushes, so a Color
        // is wrapped in an ImmutableSolidColorBrush and any other value passes through as is. The
        // observable emits again whenever the resource changes, for example on a theme switch.
        return this.GetResourceObservable(key, value => value is Color color ? new ImmutableSolidColorBrush(color) : value);
    }
}
