/*
 * Shows a license activation dialog in which the typed serial number is sent to the licensing
 * interface on a background task, and the reply decides whether the app restarts, an offline
 * license window opens or an error is shown. The interface object can be passed in through the
 * constructor, so the offline window works with the same instance. Result tells the opener whether
 * activation succeeded. The buy button opens a purchase page in the default browser, and dragging
 * the border moves the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using RalmeRex.Helpers.Enums;
using RalmeRex.ViewModels;
using System;
using System.Threading.Tasks;
using TreeksLicensingLibrary2.EasyIntegration;
using System.Diagnostics;

namespace RalmeRex.Views;

public partial class ActivateWindow : Window
{
    /// <summary>
    /// Set to Ok only after a successful online or offline activation; otherwise it keeps its
    /// default value.
    /// </summary>
    public RalmeRex.Helpers.Enums.DialogResult Result { get; set; }
    TLLInterface lp = new TLLInterface();

    public ActivateWindow()
    {
        InitializeComponent();
    }

    public ActivateWindow(TLLInterface tlli)
    {
        InitializeComponent();
        // Replaces the default instance so the caller's licensing state is used here and handed on
        // to the offline window.
        lp = tlli;
    }

    private void BuyNowButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is set so the URL opens in the default browser; any failure to
            // launch is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.nordelix.example/olm-to-office-365-migration-tool/purchase.php",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        string serialNumber = tbxSerialNumber.Text;

        // Empty input stops here and returns focus to the text box before the button is disabled.
        if (string.IsNullOrEmpty(serialNumber))
        {
            await MessageBox.ShowAsync(this, "Please enter a valid serial number to activate the license.", "Invalid Serial Number", false, "OK");
            tbxSerialNumber.Focus();
            return;
        }

        // The button stays disabled and the wait cursor stays shown until ActivateSerial finishes,
        // so a second click cannot start another activation.
        btnActivate.IsEnabled = false;
        lblActivate.Text = "Validating serial number...";
        this.Cursor = new Cursor(StandardCursorType.Wait);

        if (serialNumber == null || serialNumber == string.Empty)
        {
            await MessageBox.ShowAsync(this, "Please enter a valid serial number.", "Invalid Serial Number", false, "OK");
        }
        else
        {
            await ActivateSerial();
        }
        this.Cursor = new Cursor(StandardCursorType.Arrow);
        btnActivate.IsEnabled = true;
    }

    private async Task ActivateSerial()
    {
        string serialNumber = tbxSerialNumber.Text;
        // The activation call runs off the UI thread so the window stays responsive; only the
        // serial is passed, and the other three arguments are empty.
        var bw = Task.Run(() =>
        {
            return lp.ActivateSerial(serialNumber, "", "", "");
        });

        string strRes = await bw;

        if (strRes == "OK")
        {
            await Dispatcher.UIThread.Invoke(async () =>
            {
                // After the user acknowledges the message, the dialog closes and the whole
                // application restarts.
                await MessageBox.ShowAsync(this, "Your license was successfully activated. Now, Software Will Restart Automatically!", "Success", false, "OK");
                Result = Helpers.Enums.DialogResult.Ok;
                this.Close();
                System.Windows.Forms.Application.Restart();
            });
        }
        else if (strRes.StartsWith("error|"))
        {
            // Any reply starting with "error|" opens the offline window with the same interface;
            // this dialog closes with Ok only if that window reports Ok, and otherwise stays open.
            await Dispatcher.UIThread.Invoke(async () =>
            {
                OfflineLicenseWindow offlineLicense = new OfflineLicenseWindow(lp);
                await offlineLicense.ShowDialog(this);
                if (offlineLicense.Result == Helpers.Enums.DialogResult.Ok)
                {
                    Result = Helpers.Enums.DialogResult.Ok;
                    this.Close();
                }
            });
        }
        else
        {
            await Dispatcher.UIThread.Invoke(async () =>
            {
                // Any other reply is shown as returned, and the form resets for another try.
                await MessageBox.ShowAsync(this, "We were unable to activate your license: " + strRes, "Failed", false, "OK");
                lblActivate.Text = "Activate purchased license";
                tbxSerialNumber.Text = "";
            });
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Starts a window drag from the pointer press.
        BeginMoveDrag(e);
    }
}
