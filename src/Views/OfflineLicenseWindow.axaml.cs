/*
 * Runs an offline license activation dialog. On load it computes a hardware ID on a worker thread
 * and shows it. Copy buttons put the hardware ID or the activation email on the clipboard and
 * raise a copied flag on the view model for three seconds, and a mailto link prefills a request
 * containing the ID. The user then picks a .lic file, whose whole text is passed to Register on a
 * worker thread. A result of "OK" sets Result to Ok, closes the window and restarts the
 * application; any other result is shown in a failure message.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using RalmeRex.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using TreeksLicensingLibrary2;
using TreeksLicensingLibrary2.EasyIntegration;

namespace RalmeRex.Views;

public partial class OfflineLicenseWindow : Window
{
    public Helpers.Enums.DialogResult Result { get; set; }
    /// <summary>
    /// The second constructor replaces this default instance with the one it is given; the
    /// parameterless constructor keeps this fresh one.
    /// </summary>
    TLLInterface lp = new();
    public OfflineLicenseWindow()
    {
        InitializeComponent();
    }
    public OfflineLicenseWindow(TLLInterface tlli)
    {
        InitializeComponent();
        lp = tlli;
    }

    private async void Window_Loaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await Dispatcher.UIThread.Invoke(async () =>
        {
            // The wait cursor covers the hardware ID computation. If DataContext is not the view
            // model, the cursor simply switches back to the arrow.
            Cursor = new Cursor(StandardCursorType.Wait);
            if (DataContext is OfflineLicenseViewModel viewModel)
            {
                var hwid = new HardwareID();
                // Task.Run keeps the UI thread responsive while the ID is computed; the await
                // resumes inside the UI-thread delegate before the text box is written.
                viewModel.HardwareID = await Task.Run(() => hwid.ActualHardwareID());
                tbxHardwareID.Text = viewModel.HardwareID;
            }
            Cursor = new Cursor(StandardCursorType.Arrow);
        });
    }

    private async void CopyHWIDButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each click starts its own timer, so an earlier timer can clear the flag early: clicks at
        // 0s and 2s clear it at 3s, not 5s.
        if (DataContext is OfflineLicenseViewModel viewModel && viewModel.HardwareID != "")
        {
            await CopyDataToClipboardAsync(viewModel.HardwareID);
            viewModel.IsHardwareIDCopied = true;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            timer.Tick += (c, args) =>
            {
                viewModel.IsHardwareIDCopied = false;
                // Stopping inside Tick makes the timer fire only once.
                timer.Stop();
            };

            timer.Start();
        }
    }

    private async void CopyEmailButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is OfflineLicenseViewModel viewModel && viewModel.ActivationEmail != "")
        {
            await CopyDataToClipboardAsync(viewModel.ActivationEmail);
            viewModel.IsActivationEmailCopied = true;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            timer.Tick += (c, args) =>
            {
                viewModel.IsActivationEmailCopied = false;
                timer.Stop();
            };

            timer.Start();
        }
    }

    private async void BrowseButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {

        // The picker is opened from the application-wide top level, not from this window.
        var topLevel = TopLevel.GetTopLevel(App.TopLevel);
        if (topLevel is null) return;

        // Open file dialog
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Open License File",
            FileTypeFilter = new[]
            {
            new Avalonia.Platform.Storage.FilePickerFileType("License File")
            {
                Patterns = new[] { "*.lic", "*.LIC" },
                MimeTypes = new[] { "application/octet-stream" }
            }
        },
            AllowMultiple = false
        });

        if (files.Count >= 1)
        {
            // AbsolutePath is URI-escaped, so at 114 UnescapeDataString turns "My%20Lic.lic" into
            // "My Lic.lic".
            var filePath = files[0].Path.AbsolutePath;
            if (DataContext is OfflineLicenseViewModel viewModel)
            {
                viewModel.LicenseFilePath = Uri.UnescapeDataString(filePath);
            }

        }
    }

    private async void ActivateButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Activation reads the path from the text box rather than from the view model.
        if (string.IsNullOrEmpty(tbxLicenceFilePath.Text))
        {
            await MessageBox.ShowAsync(this, "Please select the license file to activate the license.", "License File is required", false);
            return;
        }
        else
        {
            var licenseFilePath = tbxLicenceFilePath.Text;

            string strRes = await Task.Run(() => lp.Register(File.ReadAllText(licenseFilePath)));
            if (strRes == "OK")
            {
                await Dispatcher.UIThread.Invoke(async () =>
               {
                   await MessageBox.ShowAsync(this, "Your license was successfully activated. Now, Software Will Restart Automatically!", "Success", false);
                   // Result is set before Close so a caller that checks it after the dialog closes
                   // sees Ok.
                   Result = Helpers.Enums.DialogResult.Ok;
                   Close();
                   System.Windows.Forms.Application.Restart();
               });
            }
            else
            {
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBox.ShowAsync(this, "We were unable to activate your license: " + strRes, "Activation Failed", false);
                });
            }
        }
    }

    private void SendMailButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // An empty email field falls back to a fixed support address.
            string toEmail = string.IsNullOrEmpty(tbxEmail.Text) ? "support@softwarevendor.example" : tbxEmail.Text;
            string subject = "Offline license activation request (" + Assembly.GetExecutingAssembly().GetName().Name + ")";
            string hwid =  string.IsNullOrEmpty(tbxHardwareID.Text) ? "" : tbxHardwareID.Text;
            string body = "Dear Support Team, \n\nPlease activate my license for the below mentioned Hardware ID.\n\n Hardware ID : "+ hwid + "\n\n Thanks\n\n\n";

            // Encode spaces and special characters properly
            string mailto = $"mailto:{toEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

            // UseShellExecute lets the operating system hand the mailto URI to the default mail
            // handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = mailto,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    public async Task CopyDataToClipboardAsync(string plainText)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a clipboard, the method returns without copying, but callers still set their
        // copied flags.
        if (clipboard is null) return;

        var item = new Avalonia.Input.DataTransferItem();
        item.Set(Avalonia.Input.DataFormat.Text, plainText);

        var transfer = new Avalonia.Input.DataTransfer();
        transfer.Add(item);

        await clipboard.SetDataAsync(transfer);
    }

    private void CloseButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void Border_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Pressing on this border starts a drag that moves the window.
        BeginMoveDrag(e);
    }
}
