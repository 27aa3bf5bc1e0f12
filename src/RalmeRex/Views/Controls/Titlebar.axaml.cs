/*
 * Handles a custom title bar: each handler finds the window hosting the control and then drags,
 * minimizes, toggles maximize or closes it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RalmeRex.Views.Controls
{
    // The title bar of windows drawn without the system's decorations: icon, title, minimize, maximize, close.
    public partial class Titlebar : UserControl
    {
        public Titlebar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the control is not inside a Window, and each handler then does nothing.
        /// </summary>
        private Window? ParentWindow => TopLevel.GetTopLevel(this) as Window;

        private void Titlebar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag; other buttons do nothing here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                ParentWindow?.BeginMoveDrag(e);
        }

        /// <summary>
        /// A double tap toggles maximize exactly like the button.
        /// </summary>
        private void Titlebar_DoubleTapped(object? sender, TappedEventArgs e) => MaximizeButton_Click(sender, e);

        private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
        {
            if (ParentWindow is { } window)
                window.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object? sender, RoutedEventArgs e)
        {
            if (ParentWindow is { } window)
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e) => ParentWindow?.Close();
    }
}
