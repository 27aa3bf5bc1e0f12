/*
 * Gathers migration settings in a dialog, then runs a Microsoft sign-in dialog and a progress
 * dialog one after the other. The Next handler checks the mailbox choice, folder name and
 * destination path, writes the choices back into the SelectedExportViewModel held as DataContext,
 * and builds an ExportProgressViewModel from its messages and path. Each child dialog is awaited
 * modally with this window as owner, so sign-in finishes before the credentials are copied into
 * the progress view model and the progress dialog opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using RalmeRex.Helpers.Enums;
using RalmeRex.ViewModels;
using System;

namespace RalmeRex;

public partial class SelectedExportWindow : Window
{
    public SelectedExportWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolves to the root window that hosts this control, which here is this window itself.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Starts a drag-move from the border, so the window can be moved by its own border area.
        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Each failed check returns early and skips the final Close, so the user can correct the input
    /// with this window still open.
    /// </summary>
    private async void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SelectedExportViewModel vm)
        {
            if (MailboxCombo.SelectedIndex < 0) { await Views.MessageBox.ShowAsync(this, "Please select a mailbox type.", "Message", false, "OK"); return; }

            if (string.IsNullOrWhiteSpace(FolderNameText.Text))
            {
                await Views.MessageBox.ShowAsync(this, $"Please enter a folder name to migrate OLM file data inside that folder!", "Message", false, "OK");
                return;
            }

            if (string.IsNullOrEmpty(vm.DestinationPath))
            {
                await Views.MessageBox.ShowAsync(HostWindow, "Select a location to create and store logs.", "Message", false, "OK");
                return;
            }

            // Maps the combo position to a mailbox type: 0 gives Primary, 1 gives Archive, and any
            // higher index gives Group.
            vm.SelectedMailboxOption = MailboxCombo.SelectedIndex == 0 ? MailboxType.Primary : MailboxCombo.SelectedIndex == 1 ? MailboxType.Archive : MailboxType.Group;
            vm.ArchiveName = FolderNameText.Text;

            // Built before sign-in from the settings only. The connection fields are filled in
            // after the login dialog returns.
            var progressViewModel = new ExportProgressViewModel(vm.Messages, vm.DestinationPath, vm.SelectedMailboxOption, vm.ArchiveName);

            var loginWindow = new Views.MicrosoftLoginWindow { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            await loginWindow.ShowDialog(this);

            // A cancelled sign-in returns with no message. Only an Error result reports a failure.
            if (loginWindow.Result != DialogResult.Ok)
            {
                if (loginWindow.Result == DialogResult.Error)
                    await Views.MessageBox.ShowAsync(HostWindow, "Microsoft login failed.", "Message", false, "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username) ||
                string.IsNullOrWhiteSpace(loginWindow.Credentials.TenantId) ||
                string.IsNullOrWhiteSpace(loginWindow.Credentials.ClientSecret))
            {
                await Views.MessageBox.ShowAsync(HostWindow, "Microsoft login succeeded, but required app credentials could not be obtained.", "Message", false, "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(loginWindow.Credentials.Username))
            {
                await Views.MessageBox.ShowAsync(HostWindow, "Microsoft login succeeded, but the signed-in email address could not be resolved. Please ensure the selected account has a mailbox.", "Message", false, "OK");
                return;
            }

            // Copies the app credentials, server and target mailbox from the login dialog into the
            // progress view model before it is shown.
            progressViewModel.ClientId = loginWindow.Credentials.ClientId;
            progressViewModel.ClientSecret = loginWindow.Credentials.ClientSecret;
            progressViewModel.TenantId = loginWindow.Credentials.TenantId;
            progressViewModel.Server = loginWindow.SelectedServer;
            progressViewModel.UserEmail = loginWindow.Credentials.Username;
            progressViewModel.TargetMailbox = loginWindow.TargetMailbox;

            var progressWindow = new ProgressWindow { DataContext = progressViewModel };
            await progressWindow.ShowDialog(this);

            if (progressWindow.Result == DialogResult.Ok)
                await Views.MessageBox.ShowAsync(HostWindow, "Your data has been migrated successfully to your Microsoft account, Please check log file for more details.", "Success", false, "OK");
            else if (progressWindow.Result == DialogResult.Error)
                await Views.MessageBox.ShowAsync(HostWindow, "Process cancelled by user.", "Message", false, "OK");
        }

        // Reached after the progress dialog closes, whatever its result, or when the DataContext
        // is not a SelectedExportViewModel.
        Close();
    }
}
