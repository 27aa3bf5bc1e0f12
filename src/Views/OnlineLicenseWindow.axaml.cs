/*
 * Lets the user activate either a trial license or a purchased serial online, and reacts to the
 * text result returned by a shared licensing object. The click handlers disable the three action
 * buttons and show a wait cursor. They then await ActivateTrial or ActivateSerial and restore the
 * cursor and buttons afterwards. Those two methods run the blocking licensing call on a
 * thread-pool task, then use the UI thread dispatcher for their message boxes and window changes.
 * An exact "OK" sets Result to Ok, closes the window and restarts the application; a result
 * starting with "error|" opens OfflineLicenseWindow with the same licensing object.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RalmeRex.Helpers;
using Enums = RalmeRex.Helpers.Enums;
using System;
using System.Text.RegularExpressions;
using TreeksLicensingLibrary2.EasyIntegration;

namespace RalmeRex.Views
{
    public partial class OnlineLicenseWindow : Window
    {
        /// <summary>
        /// No code here sets any value other than Ok, and it is set just before the window closes
        /// after a successful online or offline activation.
        /// </summary>
        public Helpers.Enums.DialogResult Result { get; set; }

        /// <summary>
        /// Used for every activation call and handed on to OfflineLicenseWindow; the instance
        /// created here is replaced when the other constructor supplies one.
        /// </summary>
        TLLInterface lp = new();

        public OnlineLicenseWindow()
        {
            // Loads the markup and binds the named controls such as btnGetDemo and
            // tbxSerialNumber, which every handler below depends on.
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the controls exist before the supplied
        /// licensing object replaces the default one.
        /// </summary>
        public OnlineLicenseWindow(TLLInterface tlli) : this()
        {
            lp = tlli;
        }

        private async void GetDemoButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // All three action buttons stay locked while the trial request is awaited, so a
                // second activation cannot start alongside it.
                btnGetDemo.IsEnabled = false;
                btnActivate.IsEnabled = false;
                btnBuyNow.IsEnabled = false;
                this.Cursor = new Cursor(StandardCursorType.Wait);
                await ActivateTrial();
                this.Cursor = new Cursor(StandardCursorType.Arrow);
                btnGetDemo.IsEnabled = true;
                btnActivate.IsEnabled = true;
                btnBuyNow.IsEnabled = true;
            }
            catch (Exception) { }

        }

        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
                return Regex.IsMatch(email, pattern, RegexOptions.IgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void BuyNowButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable path; a failed launch is swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://shop.example/olm-to-office-365-migration-tool/purchase.php",
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }

        private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Disable buttons
                btnGetDemo.IsEnabled = false;
                // Only emptiness of the serial box is checked in this handler. Any non-empty text
                // goes to ActivateSerial, which judges validity from the licensing result.
                btnActivate.IsEnabled = false;
                btnBuyNow.IsEnabled = false;

                // Update status to indicate validation is starting
                lblActivate.Text = "Validating serial number...";

                // Set cursor to wait state
                this.Cursor = new Cursor(StandardCursorType.Wait);

                // Validate serial number
                if (string.IsNullOrEmpty(tbxSerialNumber.Text))
                {
                    // Show error message
                    await MessageBox.ShowAsync(this, "Please enter a valid serial number.", "Invalid Serial Number", false, "OK");

                    // Reset status text
                    lblActivate.Text = "Activate purchased license";
                }
                else
                {
                    // Proceed with activation
                    await ActivateSerial();
                }

                // Restore cursor to default state
                this.Cursor = new Cursor(StandardCursorType.Arrow);

                // Re-enable disabled buttons
                btnGetDemo.IsEnabled = true;
                btnActivate.IsEnabled = true;
                btnBuyNow.IsEnabled = true;
            }
            catch (Exception)
            {
                // Handle any unexpected errors
            }
        }


        // Asynchronously activates a trial license
        private async System.Threading.Tasks.Task ActivateTrial()
        {
            // Perform trial license activation
            var strTemp = await System.Threading.Tasks.Task.Run(() => { return lp.ActivateTrial(""); });
            // The licensing result is matched in order: exact "OK", two known confirmation texts
            // (case-insensitive Contains), an "error|" prefix, and anything else as failure. For
            // example, "ok" in lower case is not equal to "OK", so it falls through to the failure
            // message.
            var strRes = strTemp;

            try
            {
                // Case 1: License successfully activated
                if (strRes == "OK")
                {
                    // Show success message
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        // Close and restart run only after the user dismisses the success box.
                        // Result is set before Close so anything reading it at close time sees Ok.
                        await MessageBox.ShowAsync(this, "Your Trial License has been registered successfully. " +
                        "Now, you can use the software with limited functionality. Software will restart automatically!",
                        "Success", false, "OK");

                        // Set dialog result and restart application
                        Result = Enums.DialogResult.Ok;
                        this.Close();
                        System.Windows.Forms.Application.Restart();
                    });
                }
                // Handle case where an activation link has been sent
                else if (strRes.Contains("We have sent a confirmation message to your e-mail. Please click the link in e-mail.", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Notify user that an activation link was sent via email
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        // The licensing text is shown with an instruction appended and the window
                        // stays open. Once this returns, the click handler re-enables the buttons
                        // so the user can request the trial again after confirming.
                        await MessageBox.ShowAsync(this,
                            strRes + " And click the OK button once it's done.",
                            "Activation link sent", false, "OK");
                    });
                }
                // Handle case where email confirmation is required
                else if (strRes.Contains("Please confirm your e-mail address by clicking link in the message we sent you.", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Notify user to check their email and confirm activation
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        // Same handling as the previous branch, for the alternate confirmation
                        // wording; this window also stays open here.
                        await MessageBox.ShowAsync(
                            this,
                            strRes + " And click the OK button once it's done.",
                            "Awaiting Activation",
                            false,
                            "OK"
                        );
                    });
                }

                // Case 3: Offline activation required
                else if (strRes.StartsWith("error|"))
                {
                    // Redirect to offline license activation
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        // The offline dialog is shown modally over this window and receives the
                        // same licensing object. This window closes and restarts the application
                        // only if that dialog reports Ok.
                        OfflineLicenseWindow offlineLicense = new(lp);
                        await offlineLicense.ShowDialog(this);

                        // If offline activation is successful, restart application
                        if (offlineLicense.Result == Enums.DialogResult.Ok)
                        {
                            Result = Enums.DialogResult.Ok;
                            this.Close();
                            System.Windows.Forms.Application.Restart();
                        }
                    });
                }
                // Case 4: Activation failed
                else
                {
                    // Show error message
                    await Dispatcher.UIThread.Invoke(async () =>
                    {
                        // Any unmatched result, including an empty string, is appended to the
                        // failure text so the licensing message reaches the user.
                        await MessageBox.ShowAsync(this, "We were unable to activate your demo license: " + strRes, "Failed", false, "OK");
                    });
                }
            }
            catch (Exception)
            {
                // Handle unexpected errors
            }
        }

        // Handles serial number activation asynchronously
        private async System.Threading.Tasks.Task ActivateSerial()
        {
            // Store serial number
            string strSerialNumber = tbxSerialNumber.Text;

            // Run licensing check in a background thread
            var strTemp = await System.Threading.Tasks.Task.Run(() => { return lp.ActivateSerial(strSerialNumber, "", "", ""); });
            // The serial is read on the UI thread before Task.Run, so the background call never
            // touches the text box. Unlike the trial path, there is no email-confirmation branch
            // here.
            var strRes = strTemp;

            // Case 1: License successfully activated
            if (strRes == "OK")
            {
                // Show success message
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBox.ShowAsync(this, "Your license was successfully activated. Now, Software Will Restart Automatically!", "Success", false, "OK");

                    // Set result and close window
                    Result = Enums.DialogResult.Ok;
                    this.Close();
                    // This online success path restarts the application after the window closes.
                    System.Windows.Forms.Application.Restart();
                });
            }
            // Case 2: Offline activation required
            else if (strRes.StartsWith("error|"))
            {
                // Redirect to offline license activation
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    OfflineLicenseWindow offlineLicense = new(lp);
                    await offlineLicense.ShowDialog(this);

                    // Handle user response from offline activation window
                    if (offlineLicense.Result == Enums.DialogResult.Ok)
                    {
                        Result = Enums.DialogResult.Ok;
                        // Offline success here closes the window with Result set to Ok but, unlike
                        // the trial path, does not restart the application.
                        this.Close();
                    }
                });
            }
            // Case 3: Activation failed
            else
            {
                // Show error message
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBox.ShowAsync(this, "We were unable to activate your license: " + strRes, "Failed", false, "OK");
                    lblActivate.Text = "Activate purchased license";
                    // Clearing the box means an immediate retry hits the empty-serial prompt in
                    // ActivateButton_Click until a new serial is typed.
                    tbxSerialNumber.Text = "";
                });
            }
        }


        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            // Closes without setting Result, so it keeps its default value.
            Close();
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Starts a move operation from a pointer press on the border, letting the user drag
            // the window by that element.
            BeginMoveDrag(e);  
        }
    }
}
