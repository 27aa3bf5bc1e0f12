/*
 * Collects the app credentials for a mail connection in one of three ways: from a saved entry,
 * from fields typed by hand, or from an interactive app registration. It checks them with
 * GraphOfficeHelper and stores them through the settings service before asking for a target
 * mailbox. State moves through the ServerLoginWindowViewModel held in DataContext: IsBusy while
 * work runs, IsLoggedIn after a successful login, and SelectedServer and TargetMailbox as inputs.
 * The caller reads SelectedServer, TargetMailbox, Credentials and Result after the window closes,
 * and only StartMigrationButton_Click sets Result to Ok. Switching login mode animates the window
 * width, and the centering helpers reposition the window in device pixels against its owner or its
 * screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace RalmeRex.Views
{
    public partial class MicrosoftLoginWindow : Window
    {
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Bound as the saved list's ItemsSource, so clearing and refilling it updates the list in
        /// place; its count also decides whether the saved panel shows.
        /// </summary>
        private readonly ObservableCollection<Credentials> _savedCredentials = new();
        /// <summary>
        /// True only while the manual radio is checked; LoginButton_Click chooses between the
        /// manual and registration branches on it.
        /// </summary>
        private bool _isManualLogin;
        /// <summary>
        /// Makes the LayoutUpdated handler center the window once, on the first layout pass that
        /// has a nonzero client size.
        /// </summary>
        private bool _initialCentered;
        /// <summary>
        /// Each mode toggle cancels and replaces this source, so an older width animation stops and
        /// only the latest one keeps running.
        /// </summary>
        private CancellationTokenSource? _layoutAnimCts;
        public string? SelectedServer { get; private set; }
        public string? TargetMailbox { get; private set; }
        public Credentials? Credentials { get; set; }
        public DialogResult Result { get; private set; }

        public MicrosoftLoginWindow()
        {
            _settingsService = new SettingsService();
            InitializeComponent();
            SavedCredentialsList.ItemsSource = _savedCredentials;

            // LayoutUpdated fires many times, so the flag limits centering to one call; a zero
            // size would give nonpositive pixel sizes, which both centering methods reject.
            LayoutUpdated += (_, _) =>
            {
                if (!_initialCentered && ClientSize.Width > 0 && ClientSize.Height > 0)
                {
                    _initialCentered = true;
                    CenterToOwnerOrScreen();
                }
            };

            // After the saved list fills, two empty jobs are awaited at Normal and then Render
            // priority, so the queued layout and render work runs before centering uses the final
            // size.
            Opened += async (_, _) =>
            {
                await LoadSavedCredentialsAsync();
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Normal);
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
                CenterToOwnerOrScreen();
            };
        }

        private async Task LoadSavedCredentialsAsync()
        {
            try
            {
                _savedCredentials.Clear();
                foreach (var item in await _settingsService.GetSavedCredentialsListAsync())
                {
                    _savedCredentials.Add(item);
                }

                // The saved panel shows only when at least one entry was loaded.
                SavedCredentialsPanel.IsVisible = _savedCredentials.Count > 0;
            }
            catch
            {
            }
        }

        private void ApplyCredentialsToFields(Credentials? credentials)
        {
            if (credentials == null)
            {
                return;
            }

            if (DataContext is ServerLoginWindowViewModel vm && !string.IsNullOrWhiteSpace(credentials.Server))
            {
                vm.SelectedServer = credentials.Server;
            }

            EmailTxt.Text = credentials.Username;
            TenantTxt.Text = credentials.TenantId;
            ClientTxt.Text = credentials.ClientId;
            ClientSecretTxt.Text = credentials.ClientSecret;
        }

        /// <summary>
        /// The clicked control's DataContext is the row's Credentials item. The checks run in order
        /// (email, tenant id, client id, secret), and the first failure shows a message and stops.
        /// Otherwise the credentials are checked remotely, saved, and the view model is marked
        /// logged in.
        /// </summary>
        private async void UseSavedCredentialsItem_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not ServerLoginWindowViewModel vm)
            {
                return;
            }

            if (sender is not Control { DataContext: Credentials credentials })
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(credentials.Username) ||
                !IsValidEmail(credentials.Username))
            {
                await MessageBox.ShowAsync(
                    this,
                    "Please select a saved credential with a valid admin email.",
                    "Message",
                    false,
                    "OK");
                return;
            }

            // Guid.TryParse also accepts the 32-digit form and the braced 38-character form, so
            // the length test limits input to the hyphenated 36-character form; "{…}" with 38
            // characters is rejected.
            if (string.IsNullOrWhiteSpace(credentials.TenantId) ||
                !Guid.TryParse(credentials.TenantId, out _) ||
                credentials.TenantId.Length != 36)
            {
                await MessageBox.ShowAsync(
                    this,
                    "Please select a saved credential with a valid tenant id.",
                    "Message",
                    false,
                    "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(credentials.ClientId) ||
                !Guid.TryParse(credentials.ClientId, out _) ||
                credentials.ClientId.Length != 36)
            {
                await MessageBox.ShowAsync(
                    this,
                    "Please select a saved credential with a valid client id.",
                    "Message",
                    false,
                    "OK");
                return;
            }

            // The saved secret only has to be non-blank here; the length range from the manual
            // path is not applied.
            if (string.IsNullOrWhiteSpace(credentials.ClientSecret))
            {
                await MessageBox.ShowAsync(
                    this,
                    "The saved client secret is missing. Please re-enter it manually.",
                    "Message",
                    false,
                    "OK");
                return;
            }

            // The busy flag and wait cursor are set before the remote call, and both are reset on
            // success and in the catch.
            vm.IsBusy = true;
            SetStatus("Validating saved credentials...", false);
            Cursor = new Cursor(StandardCursorType.Wait);

            try
            {
                var isValid = await GraphOfficeHelper.ValidateCredentialsAsync(
                    GraphOfficeHelper.CreateGraphClient(
                        credentials.ClientId,
                        credentials.TenantId,
                        credentials.ClientSecret),
                    credentials.Username);

                // A false result is turned into an exception, so the catch below resets the
                // status, cursor and busy flag in the same way as for thrown errors.
                if (!isValid)
                    throw new InvalidOperationException("Connection failed. Please check your saved credentials.");

                Credentials = credentials;
                SelectedServer = vm.SelectedServer;

                // Saving returns the id written back to Credentials.Id; a failed save is caught
                // here, so the login still completes without a stored id.
                try
                {
                    var saveResult = await _settingsService.SaveCredentialsAsync(Credentials);
                    Credentials.Id = saveResult;
                }
                catch
                {
                }

                vm.IsLoggedIn = true;
                // Same success sequence as in LoginButton_Click: logged in, status prompt, cursor
                // and busy reset, then recentre and focus.
                SetStatus("Connected successfully! Enter target mailbox and start migration.", false);

                Cursor = new Cursor(StandardCursorType.Arrow);
                vm.IsBusy = false;
                // Both jobs are posted at Background priority, so they run after the layout and
                // render work queued by the state change: recentre with the new size first, then
                // focus the mailbox box.
                Dispatcher.UIThread.Post(() =>
                {
                    CenterToOwnerOrScreen();
                }, DispatcherPriority.Background);
                Dispatcher.UIThread.Post(() =>
                {
                    TargetMailboxTextBox.Focus();
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // The window stays open with an error status, so the user can pick another entry
                // or switch modes.
                Result = DialogResult.Error;
                SetStatus(ex.Message, true);
                Cursor = new Cursor(StandardCursorType.Arrow);
                if (DataContext is ServerLoginWindowViewModel errVm)
                {
                    errVm.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Deletes by Id, then reloads the whole list from the service; any failure in either step
        /// is shown in a message box.
        /// </summary>
        private async void DeleteSavedCredentialsItem_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { DataContext: Credentials credentials })
            {
                return;
            }

            try
            {
                await _settingsService.DeleteCredentialsAsync(credentials.Id);
                await LoadSavedCredentialsAsync();
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(this, ex.Message, "Error", false, "OK");
            }
        }

        private void LoginMode_Checked(object? sender, RoutedEventArgs e)
        {
            // Both radios can share this handler, because the flag comes from which sender fired;
            // checking the other radio makes it false.
            _isManualLogin = sender == ManualLoginRadio && ManualLoginRadio.IsChecked == true;
            SavedCredentialsPanel.IsVisible = !_isManualLogin && _savedCredentials.Count > 0;
            // The animation is started without awaiting, so focus moves to the email box at once
            // while the width is still changing.
            AnimateToggleAsync(_isManualLogin);

            if (_isManualLogin)
            {
                EmailTxt.Focus();
            }
        }

        /// <summary>
        /// Sizes the window for the chosen mode: it measures the panels, then eases the width and
        /// column spacing over 18 steps and recentres after each step.
        /// </summary>
        private async Task AnimateToggleAsync(bool showManual)
        {
            _layoutAnimCts?.Cancel();
            _layoutAnimCts?.Dispose();
            _layoutAnimCts = new CancellationTokenSource();
            var ct = _layoutAnimCts.Token;
            
            // Height follows the content while the width is driven explicitly by the loop below.
            SizeToContent = SizeToContent.Height;

            // The panels become visible before measuring, so their Bounds include the manual web
            // panel; the web view source is set only when it is empty.
            if (showManual)
            {
                ManualLoginPanel.IsVisible = true;
                ManualWebViewPanel.IsVisible = true;
                if (webView.Source == null)
                    webView.Source = new Uri("http://www.azureguide.example/create-azure-app-tenant-id-client-id-secret-value.php");
            }
            
            // Awaiting an empty Background-priority job lets layout run first, so the Bounds read
            // next reflect the newly shown panels.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

            // Width is NaN when it was never set; Bounds.Width is used in that case.
            var startWidth = double.IsNaN(Width) || Width <= 0 ? Bounds.Width : Width;
            var startSpacing = ContentGrid.ColumnSpacing;

            var autoWidth  = AutoLoginPanel.Bounds.Width;
            var manualWidth = ManualWebViewPanel.Bounds.Width;
            var margin     = ContentGrid.Margin;

            // Example: auto 400, manual 500, margins 16 each gives 400 + 514 + 32 = 946 when
            // showing the manual panel, and 432 when hiding it.
            var targetWidth = autoWidth + (showManual ? manualWidth + 14 : 0) + margin.Left + margin.Right;

            var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
            if (screen != null)
            {
                // The cap is the working-area width minus 20, but never below 300; an
                // 800-pixel-wide area caps the width at 780.
                var maxAllow = Math.Max(300, screen.WorkingArea.Width - 20);
                targetWidth = Math.Min(targetWidth, maxAllow);
            }

            var targetSpacing = showManual ? 14.0 : 0.0;

            const int durationMs = 180;
            const int steps = 18;

            for (int i = 1; i <= steps; i++)
            {
                ct.ThrowIfCancellationRequested();

                var t = (double)i / steps;
                // Cubic ease-out: at t = 0.5 the value is 1 − 0.125 = 0.875, so most of the
                // movement happens early.
                var ease = 1 - Math.Pow(1 - t, 3);

                Width = startWidth + (targetWidth - startWidth) * ease;
                ContentGrid.ColumnSpacing = startSpacing + (targetSpacing - startSpacing) * ease;

                CenterToOwnerOrScreen();

                // 180 / 18 gives 10 ms per step. Passing the token ends the wait early when a
                // newer toggle cancels, and the cancellation then leaves this method as an
                // exception.
                await Task.Delay(durationMs / steps, ct);
            }

            // Snaps to the exact target after the easing steps.
            Width = targetWidth;
            ContentGrid.ColumnSpacing = targetSpacing;

            // When hiding, the panels disappear only after the shrink, so their content doesn't
            // vanish mid-animation; clearing the source unloads the web page.
            if (!showManual)
            {
                ManualLoginPanel.IsVisible = false;
                ManualWebViewPanel.IsVisible = false;
                webView.Source = null;

                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            }

            CenterToOwnerOrScreen();
        }

        /// <summary>
        /// Centers over the owner in device pixels, using the scaling of the owner's screen to
        /// convert sizes. It falls back to CenterToScreen when there is no owner, when the window
        /// has no size yet, or when anything throws.
        /// </summary>
        private void CenterToOwnerOrScreen()
        {
            try
            {
                if (Owner is Window owner)
                {
                    var screen = Screens?.ScreenFromWindow(owner) ?? Screens?.Primary;
                    var wa     = screen?.WorkingArea;
                    var scale  = screen?.Scaling ?? 1.0;

                    var ownerPos = owner.Position;

                    // Example: at 1.5 scaling, a 400-wide client area becomes 600 pixels.
                    var ownerWpx  = (int)(owner.ClientSize.Width  * scale);
                    var ownerHpx  = (int)(owner.ClientSize.Height * scale);
                    var selfWpx   = (int)(ClientSize.Width        * scale);
                    var selfHpx   = (int)(ClientSize.Height       * scale);
                    if (selfWpx <= 0 || selfHpx <= 0)
                    {
                        CenterToScreen();
                        return;
                    }

                    // Example: owner at (100, 100), 1200×800 pixels, window 600×400, gives (100 +
                    // 300, 100 + 200) = (400, 300).
                    var x = ownerPos.X + (ownerWpx - selfWpx) / 2;
                    var y = ownerPos.Y + (ownerHpx - selfHpx) / 2;

                    if (wa != null)
                    {
                        // Math.Max keeps the upper bound at least the lower one, which Math.Clamp
                        // requires; a window larger than the working area is pinned to the left or
                        // top edge.
                        x = Math.Clamp(x, wa.Value.X, Math.Max(wa.Value.X, wa.Value.Right  - selfWpx));
                        y = Math.Clamp(y, wa.Value.Y, Math.Max(wa.Value.Y, wa.Value.Bottom - selfHpx));
                    }

                    Position = new PixelPoint(x, y);
                    return;
                }
            }
            catch { }

            CenterToScreen();
        }

        /// <summary>
        /// Centers within the working area of the window's own screen, or the primary screen, using
        /// the same pixel conversion and edge clamping as above.
        /// </summary>
        private void CenterToScreen()
        {
            try
            {
                var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
                if (screen == null) return;

                var scale = screen.Scaling;

                var selfWpx = (int)(ClientSize.Width  * scale);
                var selfHpx = (int)(ClientSize.Height * scale);
                if (selfWpx <= 0 || selfHpx <= 0) return;

                var wa = screen.WorkingArea;

                var x = wa.X + (wa.Width  - selfWpx) / 2;
                var y = wa.Y + (wa.Height - selfHpx) / 2;

                x = Math.Clamp(x, wa.X,            Math.Max(wa.X, wa.Right  - selfWpx));
                y = Math.Clamp(y, wa.Y,            Math.Max(wa.Y, wa.Bottom - selfHpx));

                Position = new PixelPoint(x, y);
            }
            catch { }
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // Position is in window coordinates, so the 44 limit is measured from the window's
                // top edge.
                var position = e.GetPosition(this);
                if (position.Y <= 44) // drag only from title row
                    BeginMoveDrag(e);
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Posts to the UI thread, so background continuations can call it. An empty or blank
        /// message hides the text, and isError picks the error brush instead of the normal one.
        /// </summary>
        private void SetStatus(string message, bool isError = false)
        {
            Dispatcher.UIThread.Post(() =>
            {
                StatusText.Text = message;
                StatusText.IsVisible = !string.IsNullOrWhiteSpace(message);
                StatusText.Foreground = isError
                    ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D32F2F"))
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1976D2"));
            });
        }

        /// <summary>
        /// The manual branch builds Credentials from the fields and checks them remotely, and the
        /// other branch obtains them from app registration. Both then share the blank-field check,
        /// the save and the logged-in transition.
        /// </summary>
        private async void LoginButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not ServerLoginWindowViewModel vm)
            {
                return;
            }

            try
            {
                if (_isManualLogin)
                {
                    // Id 0 marks an unsaved entry; the id returned by the save replaces it.
                    Credentials = new Credentials(
                        0,
                        vm.SelectedServer,
                        EmailTxt.Text,
                        TenantTxt.Text,
                        ClientTxt.Text,
                        ClientSecretTxt.Text);

                    if (string.IsNullOrEmpty(Credentials.Username) || !IsValidEmail(Credentials.Username))
                    {
                        await MessageBox.ShowAsync(this, "Please enter a valid username", "Message", false, "OK");
                        EmailTxt.Focus();
                        return;
                    }

                    if (string.IsNullOrEmpty(Credentials.TenantId) ||
                        (!Guid.TryParse(Credentials.TenantId, out _)) ||
                        Credentials.TenantId.Length != 36)
                    {
                        await MessageBox.ShowAsync(this, "Please enter a valid tenantId id", "Message", false, "OK");
                        TenantTxt.Focus();
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(Credentials.ClientId) ||
                        (!Guid.TryParse(Credentials.ClientId, out _)) ||
                        Credentials.ClientId.Length != 36)
                    {
                        await MessageBox.ShowAsync(this, "Please enter a valid client id", "Message", false, "OK");
                        ClientTxt.Focus();
                        return;
                    }

                    // The secret must be 40 to 88 characters inclusive; 39 or 89 characters are
                    // rejected.
                    if (string.IsNullOrEmpty(Credentials.ClientSecret) ||
                        Credentials.ClientSecret.Length < 40 ||
                        Credentials.ClientSecret.Length > 88)
                    {
                        await MessageBox.ShowAsync(this, "Please enter a valid client secret", "Message", false, "OK");
                        ClientSecretTxt.Focus();
                        return;
                    }

                    vm.IsBusy = true;
                    SetStatus("Validating credentials...", false);
                    Cursor = new Cursor(StandardCursorType.Wait);

                    var isValid = await GraphOfficeHelper.ValidateCredentialsAsync(
                        GraphOfficeHelper.CreateGraphClient(
                            Credentials.ClientId,
                            Credentials.TenantId,
                            Credentials.ClientSecret), Credentials.Username);

                    if (!isValid)
                        throw new InvalidOperationException("Connection failed. Please check your credentials.");

                    SelectedServer = vm.SelectedServer;
                }
                else
                {
                    // A failed registration sets Result to None and returns without throwing, so
                    // the catch below is not used for it.
                    vm.IsBusy = true;
                    SelectedServer = vm.SelectedServer;
                    SetStatus("Opening Microsoft sign-in...", false);
                    Cursor = new Cursor(StandardCursorType.Wait);

                    var registrationHelper = new AzureAppRegistrationHelper();
                    var result = await registrationHelper.RegisterOrRetrieveAppAsync();

                    if (!result.Success)
                    {
                        Result = DialogResult.None;
                        SetStatus(result.ErrorMessage ?? "Connection failed.", true);
                        Cursor = new Cursor(StandardCursorType.Arrow);
                        vm.IsBusy = false;
                        return;
                    }

                    Credentials = new Credentials(
                        0,
                        vm.SelectedServer,
                        result.UserEmail,
                        result.TenantId,
                        result.ClientId,
                        result.ClientSecret);
                }

                // The manual branch has already checked these three fields, so in practice only
                // registration results can fail here.
                if (string.IsNullOrWhiteSpace(Credentials.TenantId) ||
                    string.IsNullOrWhiteSpace(Credentials.ClientId) ||
                    string.IsNullOrWhiteSpace(Credentials.ClientSecret))
                {
                    Result = DialogResult.None;
                    SetStatus("Connection succeeded, but required app credentials could not be obtained.", true);
                    Cursor = new Cursor(StandardCursorType.Arrow);
                    vm.IsBusy = false;
                    return;
                }

                try
                {
                    var credToSave = Credentials;
                    var saveResult = await _settingsService.SaveCredentialsAsync(Credentials);
                    credToSave.Id = saveResult;
                }
                catch
                {
                }

                vm.IsLoggedIn = true;
                SetStatus("Connected successfully! Enter target mailbox and start migration.", false);

                Cursor = new Cursor(StandardCursorType.Arrow);
                vm.IsBusy = false;
                Dispatcher.UIThread.Post(() =>
                {
                    CenterToOwnerOrScreen();
                }, DispatcherPriority.Background);
                Dispatcher.UIThread.Post(() =>
                {
                    TargetMailboxTextBox.Focus();
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Result = DialogResult.Error;
                SetStatus(ex.Message, true);
                Cursor = new Cursor(StandardCursorType.Arrow);
                if (DataContext is ServerLoginWindowViewModel errVm)
                {
                    errVm.IsBusy = false;
                }
            }
        }
        /// <summary>
        /// Whitespace-only input becomes null and triggers the prompt; otherwise the trimmed
        /// address is checked. This is the only place Result becomes Ok before closing.
        /// </summary>
        private async void StartMigrationButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ServerLoginWindowViewModel vm)
            {
                TargetMailbox = string.IsNullOrWhiteSpace(vm.TargetMailbox) ? null : vm.TargetMailbox.Trim();
                if (string.IsNullOrEmpty(TargetMailbox) || !IsValidEmail(TargetMailbox))
                {
                    await MessageBox.ShowAsync(this, "Please enter target mailbox address, you want to migrate to!", "Message", false, "OK");
                    TargetMailboxTextBox.Focus();
                    return;
                }

                Result = DialogResult.Ok;
                Close();
            }
        }

        private static bool IsValidEmail(string? email)
        {
            try
            {
                var address = new MailAddress(email!);
                return string.Equals(address.Address, email!, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return Regex.IsMatch(email!, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
            }
        }
    }
}
