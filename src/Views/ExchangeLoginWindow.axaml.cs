/*
 * Login dialog that collects a server, email and password, and tries to create an Exchange Web
 * Services client from them. Caller code can read Client, Username and Result once the window
 * closes. A successful attempt sets Result to Ok before closing. Failures show a message box, and
 * exceptions keep the window open so the user can retry.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Aspose.Email.Clients.Exchange.WebService;
using System;
using System.Net;
using RalmeRex.Helpers.Enums;

namespace RalmeRex
{
    public partial class ExchangeLoginWindow : Window
    {
        public ExchangeLoginWindow()
        {
            InitializeComponent();
        }

        #region "Properties"
        /// <summary>
        /// Holds the client returned by the last attempt. Check Result before using it, since it
        /// may be null.
        /// </summary>
        public IEWSClient Client { get; set; }
        public string Username { get; set; }
        public string Server { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public DialogResult Result { get; set; }

        #endregion

        #region "Methods"
        /// <summary>
        /// Lets the user drag the window by pressing on the border element.
        /// </summary>
        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            this.BeginMoveDrag(e);
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Server = ServerTxt.Text;
            Email = EmailTxt.Text;
            Password = PasswordTxt.Text;
            // Fields are checked in order, and only the first empty one is reported. The text is
            // not trimmed, so whitespace-only input passes.
            if (string.IsNullOrEmpty(Server))
            {
                await Views.MessageBox.ShowAsync(this, "Please enter a Server address/IP address", "Message", false, "OK");
            }
            else if (string.IsNullOrEmpty(Email))
            {
                await Views.MessageBox.ShowAsync(this, "Please enter a valid email address", "Message", false, "OK");
            }
            else if (string.IsNullOrEmpty(Password))
            {
                await Views.MessageBox.ShowAsync(this, "Please enter correct password", "Message", false, "OK");
            }
            else
            {
                try
                {
                    this.Cursor = new Cursor(StandardCursorType.Wait);

                    NetworkCredential networkCredential = new NetworkCredential(Email, Password);
                    Client = EWSClient.GetEWSClient("https://" + Server + "/ews/exchange.asmx", networkCredential);
                    if (Client != null)
                    {
                        Client.Timeout = 1000000;
                        Username = Email;
                        // Ok is the only value that tells the caller the login succeeded.
                        Result = DialogResult.Ok;
                    }
                    else
                    {
                        await Views.MessageBox.ShowAsync(this, "Invalid email or password!", "Message", false, "OK");

                        // Only the properties are cleared here. The text boxes keep what the user
                        // typed.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            Email = "";
                            Password = "";
                            Result = DialogResult.None;
                        });
                    }
                    this.Cursor = new Cursor(StandardCursorType.Arrow);

                }
                catch (WebException exception)
                {
                    this.Cursor = new Cursor(StandardCursorType.Arrow);

                    // This is an exact match on one message text. Any other WebException gets the
                    // credentials hint instead.
                    if (exception.Message == "The remote name could not be resolved: 'outlook.office365.com'")
                    {
                        await Views.MessageBox.ShowAsync(this, "Please Check Your Internet Connection.", exception.Message, false, "OK");
                    }
                    else
                    {
                        await Views.MessageBox.ShowAsync(this, "Please Check Your Username And Password And Try To Relogin.", exception.Message, false, "OK");

                    }
                    // Returning here skips Close, so the window stays open for another try.
                    return;
                }
                catch (Exception exception)
                {
                    this.Cursor = new Cursor(StandardCursorType.Arrow);
                    await Views.MessageBox.ShowAsync(this, exception.Message, "Message", false, "OK");
                    return;
                }
                // Reached after the try block finishes, including the null-client branch, which
                // closes the window with Result set to None.
                this.Close();
            }
        }

        #endregion
    }
}
