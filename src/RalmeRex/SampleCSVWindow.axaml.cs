/*
 * Code-behind for a window that moves when its border is dragged and closes from a button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RalmeRex;

public partial class SampleCSVWindow : Window
{
    public SampleCSVWindow()
    {
        InitializeComponent();
    }
    private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Hands the pressed pointer to Avalonia, which moves the window until release.
        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
