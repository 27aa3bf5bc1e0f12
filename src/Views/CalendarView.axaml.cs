/*
 * Builds in code the visual for one appointment in the week view: a rounded Border whose colour,
 * height, width and margin are bound to the item, with a Flyout holding a details card and an
 * arrow. Width and margin use multi-bindings that combine the enclosing ItemsControl's current
 * width with the item's own values through converters looked up as resources, so placement follows
 * the container's size. The card reads its header from the ancestor CalendarView and its body from
 * the item. Theme colours pass through ToBrush to become brushes.
 */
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
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace RalmeRex.Views
{
    // ══════════════════════════════════════════════════════════════════════════
    // Week View
    // ══════════════════════════════════════════════════════════════════════════
    public partial class CalendarWeekView : UserControl
    {
        /// <summary>
        /// One immutable grey brush is shared by every separator built by every template.
        /// </summary>
        private static readonly IBrush SeparatorBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF808080));

        /// <summary>
        /// Each call builds a new, independent control tree, and resource lookups happen during
        /// this call.
        /// </summary>
        private Control BuildAppointmentTemplate()
        {
            var appointment = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(3)
            };
            appointment.Bind(Border.BackgroundProperty, new Binding("Color"));
            // Duration feeds Height with no converter, so it is used directly as a layout height.
            appointment.Bind(Layoutable.HeightProperty, new Binding("Duration"));
            // Listening for both Direct and Bubble catches presses on the Border itself and
            // presses on the inner title that bubble up to it.
            appointment.AddHandler(InputElement.PointerPressedEvent, Appointment_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The converter receives values in binding order: container width first, then the
            // item's Width. Because the first binding tracks Bounds.Width, the width is recomputed
            // whenever the container resizes.
            appointment.Bind(Layoutable.WidthProperty, new MultiBinding
            {
                Converter = (IMultiValueConverter)this.FindResource("PercentageToWidthConverter"),
                Bindings =
                {
                    CreateItemsControlWidthBinding(),
                    new Binding("Width")
                }
            });

            // The converter receives the container width, XOffset and YOffset in that order, and
            // turns them into the Margin that places the appointment.
            appointment.Bind(Layoutable.MarginProperty, new MultiBinding
            {
                Converter = (IMultiValueConverter)this.FindResource("OffsetsToMarginConverter"),
                Bindings =
                {
                    CreateItemsControlWidthBinding(),
                    new Binding("XOffset"),
                    new Binding("YOffset")
                }
            });

            // Details card shown to the left of the appointment
            var details = new StackPanel { Orientation = Orientation.Horizontal };

            var card = new Border
            {
                CornerRadius = new CornerRadius(5),
                ClipToBounds = true,
                MaxWidth = 330
            };

            var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            // The resource observable supplies the theme colour and any later changes to it.
            // ToBrush wraps that colour because Background needs a brush.
            cardGrid.Bind(Panel.BackgroundProperty, cardGrid.GetResourceObservable("SystemChromeLowColor", ToBrush));

            var header = new Border { Padding = new Thickness(15, 10, 25, 10) };
            Grid.SetRow(header, 0);
            header.Bind(Border.BackgroundProperty, header.GetResourceObservable("SystemAltHighColor", ToBrush));

            var headerText = new TextBlock();
            // The header text comes from the DataContext of the nearest CalendarView found in the
            // logical tree, passed through the title converter.
            headerText.Bind(TextBlock.TextProperty, new Binding("DataContext.SelectedNode")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(CalendarView),
                    Tree = TreeType.Logical
                },
                Converter = (IValueConverter)this.FindResource("TreeNodeToTitleConverter")
            });
            header.Child = headerText;
            cardGrid.Children.Add(header);

            var body = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(20)
            };
            Grid.SetRow(body, 1);

            var subject = new TextBlock
            {
                FontSize = 18,
                Margin = new Thickness(5, 0, 5, 10)
            };
            subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
            body.Children.Add(subject);

            body.Children.Add(CreateSeparator());
            // Each date row binds to the named item property and shows the given label.
            body.Children.Add(CreateDateRow("StartDate", "Start Date"));
            body.Children.Add(CreateSeparator());
            body.Children.Add(CreateDateRow("EndDate", "End Date"));

            cardGrid.Children.Add(body);
            card.Child = cardGrid;
            details.Children.Add(card);

            // The path runs from the origin down to (0,40), then to (20,20), and closes, which
            // gives a triangle 20 wide and 40 tall pointing right. Placed after the card, it
            // points from the card toward the appointment.
            var arrow = new Path
            {
                Data = Geometry.Parse("L 0 40 L 20 20 Z"),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new ScaleTransform(1, 1)
            };
            arrow.Bind(Shape.FillProperty, arrow.GetResourceObservable("SystemChromeLowColor", ToBrush));
            details.Children.Add(arrow);

            // Left placement opens the card beside the appointment, so the arrow on the card's
            // right edge faces it.
            FlyoutBase.SetAttachedFlyout(appointment, new Flyout
            {
                Placement = PlacementMode.Left,
                Content = details
            });

            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // The tooltip shows the Subject while the block displays the wrapped Title.
            title.Bind(ToolTip.TipProperty, new Binding("Subject"));
            appointment.Child = title;

            return appointment;
        }

        /// <summary>
        /// Each call creates a new Binding, so each MultiBinding gets its own instance. The lookup
        /// finds the nearest ItemsControl ancestor and reads its Bounds.Width.
        /// </summary>
        private static Binding CreateItemsControlWidthBinding()
        {
            return new Binding("Bounds.Width")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }

        /// <summary>
        /// A 0.5-high strip at 0.8 opacity draws a faint divider line.
        /// </summary>
        private static Panel CreateSeparator()
        {
            return new Panel
            {
                Height = 0.5,
                Background = SeparatorBrush,
                Opacity = 0.8
            };
        }

        /// <summary>
        /// The path argument names the item property to format, and the label argument is the fixed
        /// text shown on the right.
        /// </summary>
        private StackPanel CreateDateRow(string path, string label)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(5),
                Opacity = 0.7
            };

            row.Children.Add(new PathIcon
            {
                Data = (Geometry)this.FindResource("ClockRegular"),
                Width = 14,
                VerticalAlignment = VerticalAlignment.Center
            });

            var value = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            value.Bind(TextBlock.TextProperty, new Binding(path)
            {
                Converter = (IValueConverter)this.FindResource("DateTimeToStringConverter")
            });
            row.Children.Add(value);

            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });

            return row;
        }

        private static object ToBrush(object value)
        {
            // Values that are not a Color, such as a resource that is already a brush, pass
            // through unchanged.
            return value is Color color ? new ImmutableSolidColorBrush(color) : value;
        }
    }
}
