/*
 * Runs a command when the tile is pressed and exposes its text, icon and command as Avalonia
 * properties. Text and Icon live in the property store, while Command is backed by a field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using RalmeRex.Controls;
using System.Windows.Input;

namespace RalmeRex.Views.Controls;


public partial class Tile : UserControl
{
    private ICommand _command;
    public static readonly StyledProperty<string> TextProperty =
    AvaloniaProperty.Register<ToolbarButton, string>(nameof(Text));

    public static readonly StyledProperty<StreamGeometry> IconProperty =
        AvaloniaProperty.Register<ToolbarButton, StreamGeometry>(nameof(Icon));

    /// <summary>
    /// A direct property, so its value is kept in _command and read and written through these
    /// accessor lambdas.
    /// </summary>
    public static readonly DirectProperty<Tile, ICommand> CommandProperty =
            AvaloniaProperty.RegisterDirect<Tile, ICommand>(
                 nameof(Command),
                 o => o.Command,
                 (o, v) => o.Command = v);

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public StreamGeometry Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ICommand Command
    {
        get => _command;
        set => SetAndRaise(CommandProperty, ref _command, value);
    }

    void Control_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A null command yields false, so the press does nothing, and no parameter is passed.
        if (Command?.CanExecute(null) ?? false)
        {
            Command.Execute(null);
        }
    }
    public Tile()
    {
        InitializeComponent();
        // Bubbling lets presses on child elements reach this handler, and passing false skips
        // presses already marked handled.
        AddHandler(PointerPressedEvent, Control_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }
}
