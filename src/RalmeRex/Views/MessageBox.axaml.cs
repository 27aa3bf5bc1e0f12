using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Threading.Tasks;


namespace RalmeRex.Views;

/// <summary>
/// Represents a message box for displaying information to users and receiving user input
/// through predefined buttons.
/// </summary>
/// <remarks>Use the MessageBox class to present standard message dialogs with OK and Cancel options. This
/// control is suitable for prompting users for confirmation, reporting status, or presenting brief messages without
/// requiring custom UI development. The dialog can be customized with a title, message text, and button labels. After
/// the dialog closes, use the Result property to determine which button was selected by the user.</remarks>
public partial class MessageBox : Window
{
    /// <summary>
    /// Specifies the possible results when a message box is closed.
    /// </summary>
    /// <remarks>Use the MessageBoxResult enumeration to determine which button was selected by the user
    /// after dismissing a message box. This allows branching logic based on whether the user confirmed an action or
    /// canceled the operation.</remarks>
    public enum MessageBoxResult
    {
        /// <summary>
        /// Represents a canceled operation or dialog result.
        /// </summary>
        /// <remarks>Use this value to indicate that the user has canceled an action or dialog. This is
        /// typically returned by methods to signal that no changes should be applied or that the operation was
        /// halted.</remarks>
        Cancel,
        /// <summary>
        /// Represents the action of confirming or proceeding, typically associated with the OK button.
        /// </summary>
        Ok
    }

    /// <summary>
    /// Initializes a new instance of the MessageBox class and sets up button event handlers for user interaction.
    /// </summary>
    /// <remarks>The constructor configures the OK and Cancel buttons to close the message box and update the
    /// dialog result accordingly. Call this constructor to create a message box dialog with standard button behavior.
    /// Subsequent interactions with the dialog will determine the dialog result, which can be retrieved after the
    /// dialog closes.</remarks>
    public MessageBox()
    {
        InitializeComponent();
        OkButton.Click += (sender, args) =>
        {
            this.Result = MessageBoxResult.Ok;
            Close();
        };

        CancelButton.Click += (sender, args) =>
        {
            this.Result = MessageBoxResult.Cancel;
            Close();
        };
    }

    /// <summary>
    /// Gets the result of the most recent message box interaction.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    /// <summary>
    /// Displays a modal message box with the specified text, title, and button options, and returns the user's
    /// selection.
    /// </summary>
    /// <remarks>The returned value indicates which button the user selected. If the user closes the message
    /// box using the window's close button, <see cref="MessageBoxResult.Cancel"/> is returned. The returned task
    /// completes when the dialog is closed.</remarks>
    /// <param name="parent">The parent window that owns the message box. This determines the modal placement and behavior of the dialog.</param>
    /// <param name="message">The text of the message to display in the message box.</param>
    /// <param name="title">The title displayed in the message box window. If not specified, a default title is used.</param>
    /// <param name="showCancel">Determines whether the Cancel button is shown in addition to the OK button. Specify <see langword="true"/> to
    /// include the Cancel button; otherwise, <see langword="false"/>.</param>
    /// <param name="okButtonText">The text displayed on the OK button. If not specified, defaults to "OK".</param>
    /// <returns>A <see cref="MessageBoxResult"/> value indicating which button the user selected. Returns <see
    /// cref="MessageBoxResult.Ok"/> if the user clicks OK, or <see cref="MessageBoxResult.Cancel"/> if the user clicks
    /// Cancel or closes the dialog.</returns>
    public static Task<MessageBoxResult> ShowAsync(
        Window parent,
        string message,
        string title = "Message",
        bool showCancel = false,
        string okButtonText = "OK")
    {
        var messageBox = new MessageBox();

        messageBox.Title.Text = title;
        messageBox.MessageText.Text = message;
        messageBox.CancelButton.IsVisible = showCancel;
        messageBox.OkButton.Content = okButtonText;

        var tcs = new TaskCompletionSource<MessageBoxResult>();

        messageBox.Closed += (s, e) =>
        {
            tcs.TrySetResult(messageBox.Result);
        };

        messageBox.ShowDialog(parent);

        return tcs.Task;
    }

    /// <summary>
    /// Handles the click event for the close button, closing the window when invoked.
    /// </summary>
    /// <param name="sender">The object that raised the event, typically the button that was clicked.</param>
    /// <param name="e">The event data associated with the routed event that triggered this handler.</param>
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Initiates a window drag operation when the pointer is pressed within the window.
    /// </summary>
    /// <remarks>This event handler allows users to move the window by pressing and holding the mouse button
    /// anywhere within the window area that does not otherwise consume pointer events. The drag operation begins on the
    /// initial pointer press event.</remarks>
    /// <param name="sender">The source of the event, typically the window or an element within it.</param>
    /// <param name="e">The event data containing information about the pointer press action.</param>
    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
