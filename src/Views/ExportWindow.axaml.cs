/*
 * Checks the export form and then runs a chain of modal dialogs: sign-in, a Graph check of the
 * target mailbox, an optional demo notice, and finally the progress window that runs the
 * migration. Form values come partly from the ExportWindowViewModel in DataContext and partly from
 * named controls, and are copied into a new ExportProgressViewModel that becomes the progress
 * window's DataContext. Each step awaits its dialog and, on a failure, shows a message box and
 * stops. The radio-button handlers keep one of primary, archive and group selected by clearing the
 * other two options' check boxes and text. The window re-centers on the parent's screen when it
 * opens or resizes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.Views;
using RalmeRex.ViewModels;
using Microsoft.Graph;
using System;

namespace RalmeRex;

public partial class ExportWindow : Window
{
    /// <summary>
    /// Owner for most message boxes: the top-level that contains this control, or null when that
    /// top-level is not a Window.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
    /// <summary>
    /// parentWindow is used only to pick the screen to center on; the handlers capture it and it is
    /// never set as Owner.
    /// </summary>
    public ExportWindow(Avalonia.Controls.Window parentWindow)
    {
        InitializeComponent();

        // Both handlers re-center, so a later size change (for example, content growing after
        // layout) moves the window back to the middle.
        Opened += (_, _) => { AdjustWindowSize(parentWindow); };
        SizeChanged += (_, _) => { AdjustWindowSize(parentWindow); };
    }

    private void AdjustWindowSize(Window parentWindow)
    {
        // Posted at Background priority so it runs after pending layout work, when Bounds reflects
        // the new size.
        Dispatcher.UIThread.Post(() =>
        {
            // Work in physical pixels (PixelPoint/PixelSize units)
            var screen = Screens.ScreenFromVisual(parentWindow);
            // No move happens if no screen can be found for the parent window.
            if (screen is null) return;

            // ---- Get DPI scale ----
            double scale = RenderScaling; // 1.0 = 100%, 1.25 = 125%, 1.5 = 150%, etc.

            // ---- Actual window size in physical pixels ----
            double winW = Bounds.Width * scale;
            double winH = Bounds.Height * scale;

            // ---- Get working area in physical pixels ----
            double workW = screen.WorkingArea.Width;
            double workH = screen.WorkingArea.Height;

            // ---- Center inside working area ----
            double x = screen.WorkingArea.X + (workW - winW) / 2;
            double y = screen.WorkingArea.Y + (workH - winH) / 2;

            // The int casts drop any fractional pixel.
            Position = new PixelPoint((int)x, (int)y);

        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs checks in a fixed order and stops at the first failure, so the user sees one message
    /// per click. Later steps open dialogs that depend on values gathered earlier.
    /// </summary>
    private async void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportWindowViewModel viewModel)
            return;

        // ---- Validation ----

        if (!viewModel.IsAnyNodeChecked(viewModel.Nodes))
        {
            await MessageBox.ShowAsync(HostWindow, "Please select at least one folder to migrate from the folder tree." ,"Message", false, "OK");
            return;
        }

        if (!viewModel.IsMail && !viewModel.IsContact && !viewModel.IsCalendar && !viewModel.IsTask && !viewModel.IsNote)
        {
            await MessageBox.ShowAsync(HostWindow, "Please select at least one migrate option (Mail, Contacts, Calendar, Tasks, or Notes)." ,"Messages", false, "OK");
            return;
        }

        if (string.IsNullOrEmpty(viewModel.DestinationPath))
        {
            await MessageBox.ShowAsync(this, "Select a location to create and store logs." , "Message", false, "OK");
            return;
        }

        // Each name check applies only when its check box is ticked; with the box clear, an empty
        // name is accepted.
        if (checkPrimary.IsChecked == true && string.IsNullOrWhiteSpace(PrimaryText.Text))
        {
            await MessageBox.ShowAsync(this, "Please enter a folder name to migrate data inside that folder!" , "Message", false, "OK");
            return;
        }

        if (checkArchive.IsChecked == true && string.IsNullOrWhiteSpace(ArchiveText.Text))
        {
            await MessageBox.ShowAsync(this, "Please enter folder name to migrate data inside that folder!", "Message", false, "OK");
            return;
        }

        if (checkGroup.IsChecked == true && string.IsNullOrWhiteSpace(GroupText.Text))
        {
            await MessageBox.ShowAsync(this, "Please enter folder name to migrate data inside that folder!", "Message", false, "OK");
            return;
        }

        // Dates are checked only when the filter is on. The null test comes first so the .Value
        // reads below cannot fail.
        if (viewModel.IsDateFilterChecked)
        {
            if (viewModel.StartDate == null || viewModel.EndDate == null)
            {
                await MessageBox.ShowAsync(HostWindow, "Please select both start and end dates to apply date filter.", "Message", false, "OK");
                return;
            }
            if (viewModel.StartDate.Value > viewModel.EndDate.Value)
            {
                await MessageBox.ShowAsync(HostWindow, "Please select a valid date range to filter messages by date.", "Message", false, "OK");
                return;
            }
        }


        // If neither the primary nor the archive radio button is checked, Group is chosen by
        // default.
        viewModel.SelectedMailboxOption = rbtnPrimary.IsChecked == true
            ? MailboxType.Primary
            : rbtnArchive.IsChecked == true
            ? MailboxType.Archive
            : MailboxType.Group;

        // The name comes from the selected option's text box and may be empty or null when that
        // option's check box is clear. The discard arm is reached only for values outside the
        // three listed.
        viewModel.ArchiveName = viewModel.SelectedMailboxOption switch
        {
            MailboxType.Primary => PrimaryText.Text,
            MailboxType.Archive => ArchiveText.Text,
            MailboxType.Group => GroupText.Text,
            _ => PrimaryText.Text
        };

        // An empty name skips the character check and is passed on as-is.
        if (!string.IsNullOrEmpty(viewModel.ArchiveName) && viewModel.ContainsInvalidFolderCharacters(viewModel.ArchiveName))
        {
            await MessageBox.ShowAsync(HostWindow, "The folder name should not contain any character from ('\\', '/', ':', '*', '?', '\"', '<', '>', '|', '[', ']' ).", "Invalid Folder Name", false, "OK");
            return;
        }
        
        // Built before sign-in; the connection fields are filled in once the login dialog
        // succeeds.
        var progressViewModel = new ExportProgressViewModel(
            viewModel.Nodes,
            viewModel.DestinationPath,
            viewModel.SelectedMailboxOption,
            viewModel.IsIncrementalChecked,
            viewModel.ArchiveName,
            viewModel.IsDateFilterChecked,
            viewModel.IsMail,
            viewModel.IsContact,
            viewModel.IsCalendar,
            viewModel.IsTask,
            viewModel.IsNote,
            viewModel.StartDate,
            viewModel.EndDate);

        var loginWindow = new MicrosoftLoginWindow
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        await loginWindow.ShowDialog(this);

        // Any result other than Ok ends the flow. Only Error shows a message, so a cancelled login
        // returns silently.
        if (loginWindow.Result != Helpers.Enums.DialogResult.Ok)
        {
            if (loginWindow.Result == Helpers.Enums.DialogResult.Error)
            {
                await MessageBox.ShowAsync(HostWindow, "Microsoft login failed.", "Message", false, "OK");
            }

            return;
        }

        // Username, tenant and secret must all be present; ClientId is not tested here.
        if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username) ||
            string.IsNullOrWhiteSpace(loginWindow.Credentials.TenantId) ||
            string.IsNullOrWhiteSpace(loginWindow.Credentials.ClientSecret))
        {
            await MessageBox.ShowAsync(HostWindow, "Microsoft login succeeded, but required app credentials could not be obtained.", "Message", false, "OK");
            return;
        }

        if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username))
        {
            await MessageBox.ShowAsync(HostWindow, "Microsoft login succeeded, but the signed-in email address could not be resolved. Please ensure the selected account has a mailbox.", "Message", false, "OK");
            return;
        }

        progressViewModel.Server = loginWindow.SelectedServer;
        progressViewModel.UserEmail = loginWindow.Credentials.Username;
        // TargetMailbox is the address checked against Graph below.
        progressViewModel.TargetMailbox = loginWindow.TargetMailbox;
        progressViewModel.TenantId = loginWindow.Credentials.TenantId;
        progressViewModel.ClientId = loginWindow.Credentials.ClientId;
        progressViewModel.ClientSecret = loginWindow.Credentials.ClientSecret;
        progressViewModel.CredentialId = loginWindow.Credentials.Id;

        // Validate the signed-in user/target mailbox against the registered app before migration pre-checks.
        try
        {
            // App-only client built from the client id, tenant and secret; a failure here or in
            // either check falls into the catch below.
            var credValidationGraph = GraphOfficeHelper.CreateGraphClient(
                progressViewModel.ClientId,
                progressViewModel.TenantId,
                progressViewModel.ClientSecret);

            bool isValidCredentials = false;

            // Group targets are checked as a group address. Primary and archive targets are
            // checked as a user mailbox.
            if (viewModel.SelectedMailboxOption == MailboxType.Group)
            {
                isValidCredentials = await GraphOfficeHelper.IsGroupAddressValid(
                    credValidationGraph,
                    progressViewModel.TargetMailbox);
            }
            else
            {
                isValidCredentials = await GraphOfficeHelper.ValidateCredentialsAsync(
                    credValidationGraph,
                    progressViewModel.TargetMailbox);
            }

            if (!isValidCredentials)
            {
                await MessageBox.ShowAsync(
                    HostWindow,
                    "Unable to validate the signed-in mailbox with the registered app. Please ensure the account has an Exchange Online mailbox with the entered address and try again.",
                    "Message",
                    false,
                    "OK");
                return;
            }
        }
        catch (Exception ex)
        {
            // Flattening the inner exceptions lets the text matching below see messages that only
            // appear deeper in the chain.
            string reason = GetExceptionMessageChain(ex);
            string message = reason;

            // Case-insensitive substring tests, first match wins: any message containing "admin"
            // or "consent" gets the consent hint even if it also mentions a secret. Unmatched
            // errors show the raw chain.
            if (reason.Contains("AADSTS", StringComparison.OrdinalIgnoreCase) ||
                reason.Contains("consent", StringComparison.OrdinalIgnoreCase) ||
                reason.Contains("admin", StringComparison.OrdinalIgnoreCase))
            {
                message = "ClientSecretCredential authentication failed. " +
                          "This usually happens when the app's Microsoft Graph application permissions require admin consent. " +
                          "Please grant admin consent for the app in Azure Entra ID, or login with a tenant admin account.";
                message += "\n\nDetails:\n" + reason;
            }
            else if (reason.Contains("invalid_client", StringComparison.OrdinalIgnoreCase) ||
                     reason.Contains("unauthorized_client", StringComparison.OrdinalIgnoreCase) ||
                     reason.Contains("7000215", StringComparison.OrdinalIgnoreCase) ||
                     reason.Contains("secret", StringComparison.OrdinalIgnoreCase))
            {
                message = "ClientSecretCredential authentication failed. " +
                          "The client secret may be invalid or expired, or the application is not configured correctly.";
                message += "\n\nDetails:\n" + reason;
            }

            await MessageBox.ShowAsync(
                HostWindow,
                message,
                "Message",
                false,
                "OK");
            return;
        }

        // In demo mode, asking to activate opens the activation dialog and then returns without
        // migrating, so Next must be pressed again.
        if (App.IsDemo)
        {
            var demoWindow = new DemoNotificationWindow();
            await demoWindow.ShowDialog(this);

            if (demoWindow.ActivateNowRequested)
            {
                var activeDialog = new ActivateWindow();
                await activeDialog.ShowDialog(this);
                return;
            }

            if (demoWindow.Result != Helpers.Enums.DialogResult.Ok)
                return;
        }

        // The progress window runs the migration; its Result and Error fields decide the final
        // message.
        var progressWindow = new ProgressWindow
        {
            DataContext = progressViewModel
        };

        await progressWindow.ShowDialog(this);

        if (progressWindow.Result == Helpers.Enums.DialogResult.Ok)
        {
            await MessageBox.ShowAsync(HostWindow, "Your data has been migrated successfully to your Microsoft account, Please check log file for more details.", "Success", false, "OK");
        }
        else if (progressWindow.Result == Helpers.Enums.DialogResult.Error)
        {
            // A blank Error is shown as a generic cancel-or-unknown message.
            string errorMessage = string.IsNullOrWhiteSpace(progressWindow.Error)
                ? "Process cancelled by user or an unknown error occurred."
                : progressWindow.Error;

            await MessageBox.ShowAsync(
                HostWindow,
                errorMessage,
                "Message",
                false,
                "OK");
        }
    }

    /// <summary>
    /// Joins the message of the exception and each inner exception with newlines, skipping inner
    /// messages that are blank. The outer message is always kept, even if empty. Example: outer
    /// "A", inner "B", innermost "" gives "A\nB".
    /// </summary>
    internal static string GetExceptionMessageChain(Exception ex)
    {
        string message = ex.Message ?? string.Empty;
        Exception? inner = ex.InnerException;

        while (inner != null)
        {
            if (!string.IsNullOrWhiteSpace(inner.Message))
                message += "\n" + inner.Message;
            inner = inner.InnerException;
        }

        return message;
    }
    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Lets the window be dragged by this border.
        BeginMoveDrag(e);
    }
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrimaryRadioButton_Checked(object? sender, RoutedEventArgs e)
    {
        // Returns when a radio button reports the event while not checked. A sender of another
        // type falls through and still clears the other options.
        if (sender is RadioButton { IsChecked: not true }) return;
        checkArchive.IsChecked = false;
        rbtnArchive.IsChecked = false;
        // Clearing the text keeps a stale name from the deselected option out of ArchiveName.
        ArchiveText.Text = "";

        checkGroup.IsChecked = false;
        rbtnGroup.IsChecked = false;
        GroupText.Text = "";
    }
    private void ArchiveRadioButton_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: not true }) return;
        // Same clearing as the primary handler, mirrored for the archive option.
        checkPrimary.IsChecked = false;
        rbtnPrimary.IsChecked = false;
        PrimaryText.Text = "";

        checkGroup.IsChecked = false;
        rbtnGroup.IsChecked = false;
        GroupText.Text = "";
    }

    private void checkPrimary_UnChecked(object? sender, RoutedEventArgs e)
    {
        // Clearing on uncheck means a re-ticked box starts empty and fails the folder-name check
        // until text is entered.
        PrimaryText.Text = "";
    }

    private void checkArchive_UnChecked(object? sender, RoutedEventArgs e)
    {
        ArchiveText.Text = "";
    }

    private void GroupRadioButton_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: not true }) return;
        // Mirrors the other two radio handlers for the group option, clearing primary and archive.
        checkPrimary.IsChecked = false;
        rbtnPrimary.IsChecked = false;
        PrimaryText.Text = "";

        checkArchive.IsChecked = false;
        rbtnArchive.IsChecked = false;
        ArchiveText.Text = "";
    }

    private void checkGroup_UnChecked(object? sender, RoutedEventArgs e)
    {
        // Same reasoning as the other uncheck handlers.
        GroupText.Text = "";
    }
}
