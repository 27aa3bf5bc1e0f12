/*
 * Reports how the user dismissed the window: continue sets Result to Ok, while activate and close
 * both give Cancel, and only activate also sets ActivateNowRequested. Callers read these
 * properties after closing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RalmeRex.Helpers.Enums;

namespace RalmeRex.Views;

public partial class DemoNotificationWindow : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window other than by a button reads as Cancel.
    /// </summary>
    public DialogResult Result { get; private set; } = DialogResult.Cancel;
    public bool ActivateNowRequested { get; private set; }

    public DemoNotificationWindow()
    {
        InitializeComponent();
    }

    private void ContinueDemoButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Ok;
        Close();
    }

    private void ActivateNowButton_Click(object? sender, RoutedEventArgs e)
    {
        ActivateNowRequested = true;
        Result = DialogResult.Cancel;
        Close();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        Close();
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Lets the user move the window by dragging this border.
        BeginMoveDrag(e);
    }
}
