/*
 * Builds in code the visual for one appointment in a day schedule: a rounded Border whose colour,
 * height, width and margin are bound to the appointment's data context and to the width of the
 * control named "DaySchedule". The border shows the appointment's Subject and carries an attached
 * flyout with a details card: a header bound to the selected node of an enclosing CalendarView,
 * then the subject, start date and end date. Converters and the clock icon are looked up with
 * FindResource while the method runs, so those resources must already be reachable from this
 * control. Each call returns a fresh tree, so one method can back every appointment item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;

namespace RalmeRex.Views
{
    public partial class CalendarDayView : UserControl
    {
        /// <summary>
        /// Bindings created without a Source resolve against whatever DataContext the returned
        /// border ends up with, so the caller must give each border one appointment object exposing
        /// Color, Duration, XOffset, YOffset, Subject, StartDate and EndDate.
        /// </summary>
        private Border BuildAppointmentTemplate()
        {
            // The found control is the Source for both the width binding and the first margin
            // input, so every appointment block follows the schedule's current rendered width as
            // it resizes.
            var daySchedule = this.FindControl<Control>("DaySchedule");

            // Height is bound straight to Duration, so Duration is used as a size in layout units:
            // a Duration of 60 gives a block 60 units tall. Width takes the schedule's
            // Bounds.Width, and OffsetsToMarginConverter receives three values in order: that
            // width, XOffset and YOffset. It turns them into the Margin that places the block.
            // Because of the `as` casts, a missing or mistyped resource leaves the converter null
            // rather than throwing here.
            var appointmentBorder = new Border
            {
                [!Border.BackgroundProperty] = new Binding("Color"),
                BorderThickness = new Thickness(1),
                [!Layoutable.HeightProperty] = new Binding("Duration"),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!Layoutable.WidthProperty] = new Binding { Source = daySchedule, Path = "Bounds.Width" },
                [!Layoutable.MarginProperty] = new MultiBinding
                {
                    Converter = this.FindResource("OffsetsToMarginConverter") as IMultiValueConverter,
                    Bindings =
                    {
                        new Binding { Source = daySchedule, Path = "Bounds.Width" },
                        new Binding("XOffset"),
                        new Binding("YOffset")
                    }
                }
            };
            // The "appointment-info" class lets styles select these borders without touching this
            // code.
            appointmentBorder.Classes.Add("appointment-info");
            // Each built border gets its own subscription to the partial class's
            // Appointment_PointerPressed handler.
            appointmentBorder.PointerPressed += Appointment_PointerPressed;

            // The flyout's content is a horizontal row: the details card first, then a small Path.
            // Its geometry runs from (0,0) to (0,40) to (20,20), a triangle pointing right. The
            // fill uses the same SystemChromeLowColor resource as the card, so the arrow reads as
            // part of it. With Placement Left the flyout opens to the left of the appointment, and
            // the arrow on the card's right edge points back at it.
            var contextFlyout = new Flyout
            {
                Placement = PlacementMode.Left,
                Content = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Children =
                    {
                        // Appointment details here
                        new Border
                        {
                            // ClipToBounds makes the header's different background follow the
                            // rounded corners instead of showing square ones, and MaxWidth caps
                            // the card at 330 units.
                            CornerRadius = new(5),
                            ClipToBounds = true,
                            MaxWidth = 330,
                            Child = new Grid
                            {
                                RowDefinitions = new RowDefinitions("Auto,*"),
                                [!Panel.BackgroundProperty] = new DynamicResourceExtension("SystemChromeLowColor"),
                                Children =
                                {
                                    new Border
                                    {
                                        // The header text comes from DataContext.SelectedNode on
                                        // the nearest CalendarView ancestor in the logical tree,
                                        // passed through TreeNodeToTitleConverter. It resolves
                                        // only when such an ancestor is found. The rows below bind
                                        // to the appointment itself: Subject, then StartDate and
                                        // EndDate through DateTimeToStringConverter. Thin grey
                                        // panels separate the rows.
                                        [Grid.RowProperty] = 0,
                                        [!Border.BackgroundProperty] = new DynamicResourceExtension("SystemAltHighColor"),
                                        Padding = new Avalonia.Thickness(15, 10, 25, 10),
                                        Child = new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding
                                            {
                                                Path = "DataContext.SelectedNode", RelativeSource = new Avalonia.Data.RelativeSource
                                                {
                                                     Mode = RelativeSourceMode.FindAncestor, AncestorType = typeof(CalendarView), Tree = TreeType.Logical
                                                },
                                                Converter = this.FindResource("TreeNodeToTitleConverter") as IValueConverter
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        Spacing = 10,
                                        Margin = new Avalonia.Thickness(20),
                                        [Grid.RowProperty] = 1,
                                        Children = {
                                            new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Subject" }, FontSize = 18, Margin = new(5, 0, 5, 10) },
                                            new Panel { Height = .5, Background = Avalonia.Media.Brushes.Gray, Opacity = .8 },
                                            new StackPanel
                                            {
                                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                                Spacing = 10,
                                                Margin = new(5),
                                                Opacity = 0.7,
                                                Children =
                                                {
                                                    new PathIcon { Data = this.FindResource("ClockRegular") as Avalonia.Media.Geometry, Width = 14, VerticalAlignment = VerticalAlignment.Center },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding
                                                        {
                                                            Path = "StartDate",
                                                            Converter = this.FindResource("DateTimeToStringConverter") as IValueConverter
                                                        },
                                                        FontSize = 14, VerticalAlignment = VerticalAlignment.Center
                                                    },
                                                    new TextBlock { Text = "Start Date", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) },
                                                }
                                            },
                                            new Panel { Height = .5, Background = Avalonia.Media.Brushes.Gray, Opacity = .8 },
                                            new StackPanel
                                            {
                                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                                Spacing = 10,
                                                Margin = new(5),
                                                Opacity = 0.7,
                                                Children =
                                                {
                                                    new PathIcon { Data = this.FindResource("ClockRegular") as Avalonia.Media.Geometry, Width = 14, VerticalAlignment = VerticalAlignment.Center },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding
                                                        {
                                                            Path = "EndDate",
                                                            Converter = this.FindResource("DateTimeToStringConverter") as IValueConverter
                                                        },
                                                        FontSize = 14, VerticalAlignment = VerticalAlignment.Center
                                                    },
                                                    new TextBlock { Text = "End Date", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) },
                                                }
                                            },
                                        }
                                    },
                                }
                            }
                        },
                        new Avalonia.Controls.Shapes.Path
                        {
                            Data = Avalonia.Media.Geometry.Parse("L 0 40 L 20 20 Z"),
                            [!Avalonia.Controls.Shapes.Shape.FillProperty] = new DynamicResourceExtension("SystemChromeLowColor"),
                            VerticalAlignment = VerticalAlignment.Center,
                            RenderTransform = new Avalonia.Media.ScaleTransform { ScaleX = 1, ScaleY = 1 }
                        }
                    }
                }
            };
            // The flyout is attached to the border, not opened, so it appears only when code calls
            // FlyoutBase.ShowAttachedFlyout for this border.
            FlyoutBase.SetAttachedFlyout(appointmentBorder, contextFlyout);

            // The Subject text is set as the child last and wraps, because the block's width is
            // fixed by the schedule and its height by Duration.
            appointmentBorder.Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Subject"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };

            // The returned border has no DataContext of its own yet; every data binding in it
            // stays unresolved until the caller or item container supplies one.
            return appointmentBorder;
        }
    }

}
