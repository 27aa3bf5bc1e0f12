/*
 * Builds in code the visual for one calendar item in the week view. The item is a rounded tile
 * showing the subject and a recurrence icon, with a flyout card attached that shows a folder
 * title, the subject, the start date and an all-day label. BuildItem takes the service provider a
 * XAML template supplies and finds the hosting CalendarWeekView through it. It uses that view to
 * wire the pointer handler and to look up converters and geometry, falling back to application
 * resources. Theme colours are bound through resource observables, so they update when the
 * resource changes.
 */
using System;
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
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.ViewModels;

namespace RalmeRex.Views;

public partial class CalendarWeekView : UserControl
{
    private partial class ItemTemplates
    {
        public static object BuildItem(IServiceProvider serviceProvider)
        {
            // Resolves to null when the provider has no root object service or the root is not a
            // CalendarWeekView. In that case no pointer handler is attached and every resource
            // lookup goes to the application only.
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as CalendarWeekView;

            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 5),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Places the tile in column 1 of whatever Grid hosts it; this has no effect outside a
            // Grid.
            Grid.SetColumn(border, 1);
            BindResource(border, Border.BackgroundProperty, "SystemBaseLowColor");
            if (root != null)
            {
                // Direct plus Bubble lets the handler run for presses on the border itself and for
                // presses that start on its child text or icon. Presses already marked handled are
                // not delivered, because handledEventsToo is not set.
                border.AddHandler(InputElement.PointerPressedEvent,
                    new EventHandler<PointerPressedEventArgs>(root.Event_PointerPressed),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }

            // Popup card: folder title, subject, divider and start time
            var title = new TextBlock();
            // Reads SelectedNode from the DataContext of the nearest CalendarView ancestor, not
            // from the item, so every item's card shows the same converted title.
            title.Bind(TextBlock.TextProperty, new Binding("DataContext.SelectedNode")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(CalendarView) },
                Converter = LookupResource(root, "TreeNodeToTitleConverter") as IValueConverter
            });

            var titleBorder = new Border
            {
                Padding = new Thickness(15, 10, 25, 10),
                Child = title
            };
            Grid.SetRow(titleBorder, 0);
            BindResource(titleBorder, Border.BackgroundProperty, "SystemAltHighColor");

            var subject = new TextBlock
            {
                FontSize = 18,
                Margin = new Thickness(5, 0, 5, 10)
            };
            subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
            subject.Bind(ToolTip.TipProperty, new Binding("Subject"));
            subject.Classes.Add("NoWrapEllipses");

            var divider = new Panel
            {
                Height = 0.5,
                Background = Brushes.Gray,
                Opacity = 0.8
            };

            var clockIcon = new PathIcon
            {
                Data = LookupResource(root, "ClockRegular") as Geometry,
                Width = 14,
                VerticalAlignment = VerticalAlignment.Center
            };

            var start = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            start.Bind(TextBlock.TextProperty, new Binding("Date")
            {
                Converter = LookupResource(root, "DateToStringConverter") as IValueConverter
            });

            var allDay = new TextBlock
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
            timeRow.Children.Add(start);
            timeRow.Children.Add(allDay);

            var details = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(20)
            };
            Grid.SetRow(details, 1);
            details.Children.Add(subject);
            details.Children.Add(divider);
            details.Children.Add(timeRow);

            // The Auto row sizes to the title strip, and the star row gives the details whatever
            // height remains.
            var cardGrid = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            BindResource(cardGrid, Panel.BackgroundProperty, "SystemChromeLowColor");
            cardGrid.Children.Add(titleBorder);
            cardGrid.Children.Add(details);

            // ClipToBounds makes the rounded corners cut off the grid's square background; without
            // it the corners would show through.
            var card = new Border
            {
                CornerRadius = new CornerRadius(5),
                ClipToBounds = true,
                MaxWidth = 330,
                Child = cardGrid
            };

            // The path runs from the origin to (0,40), then to (20,20), and closes. This gives a
            // triangle 20 wide and 40 tall pointing right. Because the flyout opens to the left of
            // the tile, the triangle sits after the card and points back at it.
            var pointer = new Path
            {
                Data = Geometry.Parse("L 0 40 L 20 20 Z"),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 }
            };
            // Uses the same resource key as the card background, so the triangle reads as part of
            // the card.
            BindResource(pointer, Shape.FillProperty, "SystemChromeLowColor");

            var flyoutContent = new StackPanel { Orientation = Orientation.Horizontal };
            flyoutContent.Children.Add(card);
            flyoutContent.Children.Add(pointer);

            var flyout = new Flyout
            {
                Placement = PlacementMode.Left,
                Content = flyoutContent
            };
            // Only attaches the flyout; nothing here opens it.
            FlyoutBase.SetAttachedFlyout(border, flyout);

            // Tile content: subject and recurrence icon
            var tileSubject = new TextBlock();
            tileSubject.Bind(TextBlock.TextProperty, new Binding("Subject"));
            tileSubject.Bind(ToolTip.TipProperty, new Binding("Subject"));

            var repeatIcon = new PathIcon
            {
                Data = LookupResource(root, "ArrowRepeatAllRegular") as Geometry,
                Width = 14,
                Margin = new Thickness(10, 0, 0, 0),
                Opacity = 0.8
            };

            var tile = new StackPanel { Orientation = Orientation.Horizontal };
            tile.Children.Add(tileSubject);
            tile.Children.Add(repeatIcon);
            border.Child = tile;

            return border;
        }

        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            // The observable pushes a new value whenever the keyed resource changes or becomes
            // reachable, and each value passes through ToBrush before reaching the property.
            target.Bind(property, target.GetResourceObservable(key, ToBrush));
        }

        private static object? ToBrush(object? value)
        {
            // A Color resource becomes a solid brush of that colour, because background and fill
            // properties need a brush. A value that is already a brush, or null, passes through
            // unchanged.
            return value is Color color ? new ImmutableSolidColorBrush(color) : value;
        }

        private static object? LookupResource(CalendarWeekView? root, string key)
        {
            // The root's own resource lookup is checked before the application's, and the result
            // is null when neither has the key. Callers cast with as, so a missing or wrong-typed
            // resource leaves that converter or geometry null.
            return root?.FindResource(key) ?? Application.Current?.FindResource(key);
        }
    }
}
