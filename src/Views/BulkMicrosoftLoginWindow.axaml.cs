/*
 * Collects an app credential set (admin email, tenant id, client id and client secret) in one of
 * three ways: picking a saved entry, typing it manually, or running the automatic app
 * registration. Each path checks the fields, validates the set against Graph through
 * GraphOfficeHelper, stores it through ISettingsService and marks the view model logged in. The
 * window stays open until Continue sets Result to Ok and closes it. Window placement is shared
 * state: the window recenters after its first sized layout, after opening, after each login, and
 * on every frame of the automatic/manual width animation.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using DialogResult = RalmeRex.Helpers.Enums.DialogResult;

namespace RalmeRex.Views;

public partial class BulkMicrosoftLoginWindow : Window
{
    /// <summary>
    /// Bound once as the list's ItemsSource and refilled in place by LoadSavedCredentialsAsync, so
    /// the list updates without rebinding.
    /// </summary>
    private readonly ObservableCollection<Credentials> _savedCredentials = new();
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// True while the manual radio is checked. It hides the saved-entries panel and sends
    /// LoginButton_Click down the text-box path.
    /// </summary>
    private bool _isManualLogin;
    /// <summary>
    /// Lets the LayoutUpdated handler center only once, on the first pass with a nonzero client
    /// size.
    /// </summary>
    private bool _initialCentered;
    /// <summary>
    /// Owns the running toggle animation. Each toggle cancels and replaces it, so the older loop
    /// stops at its next ThrowIfCancellationRequested or Task.Delay.
    /// </summary>
    private CancellationTokenSource? _layoutAnimCts;

    public BulkMicrosoftLoginWindow()
    {
        _settingsService = new SettingsService();

        InitializeComponent();

        SavedCredentialsList.ItemsSource = _savedCredentials;

        LayoutUpdated += (_, _) =>
        {
            // LayoutUpdated fires on every pass. Centering at zero size would reach
            // CenterToScreen, which returns without moving the window, and the flag would already
            // be spent.
            if (_initialCentered || ClientSize.Width <= 0 || ClientSize.Height <= 0)
                return;

            _initialCentered = true;
            CenterToOwnerOrScreen();
        };

        Opened += async (_, _) =>
        {
            // Load saved list before the layout pass so the card is sized
            // with its saved-credentials panel already in place, then center
            // once the panel has been measured.
            await LoadSavedCredentialsAsync();

            // Yields twice, first at Normal and then at Render priority, so layout and render work
            // queued for the newly filled panel runs before ClientSize is read for centering.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Normal);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

            CenterToOwnerOrScreen();
        };
    }

    public string? SelectedServer { get; private set; }

    public string? TargetMailbox { get; private set; }

    /// <summary>
    /// Set by whichever login path gets far enough. Its Id is replaced by the id returned from a
    /// successful save.
    /// </summary>
    public Credentials? Credentials { get; set; }

    /// <summary>
    /// Continue sets Ok, any exception sets Error, and a failed registration or blank result sets
    /// None. An Error from an earlier attempt stays until Continue overwrites it.
    /// </summary>
    public DialogResult Result { get; private set; }

    /// <summary>
    /// Clears first so reloading after a delete does not duplicate entries. Any failure is
    /// swallowed, which leaves the list empty and the panel visibility unchanged.
    /// </summary>
    private async Task LoadSavedCredentialsAsync()
    {
        try
        {
            _savedCredentials.Clear();
            var saved = await _settingsService.GetSavedCredentialsListAsync();
            foreach (var item in saved)
                _savedCredentials.Add(item);

            // The panel shows only in automatic mode with at least one entry.
            SavedCredentialsPanel.IsVisible = !_isManualLogin && _savedCredentials.Count > 0;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The chosen entry comes from the clicked control's DataContext. Checks run in order (email,
    /// tenant, client id, secret), and the first failure shows a message and returns before the
    /// busy state is touched. Here the secret only has to be non-blank, unlike the length rule on
    /// the manual path.
    /// </summary>
    private async void UseSavedCredentialsItem_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not ServerLoginWindowViewModel viewModel ||
                (sender as Control)?.DataContext is not Credentials credential)
                return;

            if (string.IsNullOrWhiteSpace(credential.Username) ||
                !IsValidEmail(credential.Username))
            {
                await MessageBox.ShowAsync(this,
                    "Please select a saved credential with a valid admin email.",
                    "Message", false, "OK");
                return;
            }

            // Guid.TryParse also accepts other layouts, such as 32 digits without hyphens (length
            // 32) or a braced form (length 38). The length of 36 keeps only the hyphenated form.
            if (string.IsNullOrWhiteSpace(credential.TenantId) ||
                !Guid.TryParse(credential.TenantId, out _) ||
                credential.TenantId.Length != 36)
            {
                await MessageBox.ShowAsync(this,
                    "Please select a saved credential with a valid tenant id.",
                    "Message", false, "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(credential.ClientId) ||
                !Guid.TryParse(credential.ClientId, out _) ||
                credential.ClientId.Length != 36)
            {
                await MessageBox.ShowAsync(this,
                    "Please select a saved credential with a valid client id.",
                    "Message", false, "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(credential.ClientSecret))
            {
                await MessageBox.ShowAsync(this,
                    "The saved client secret is missing. Please re-enter it manually.",
                    "Message", false, "OK");
                return;
            }

            viewModel.IsBusy = true;
            SetStatus("Validating saved credentials...", false);
            Cursor = new Cursor(StandardCursorType.Wait);

            // A false validation result is turned into an exception so the shared catch below
            // reports it the same way as any other failure.
            var graphClient = GraphOfficeHelper.CreateGraphClient(
                credential.ClientId, credential.TenantId, credential.ClientSecret);

            if (!await GraphOfficeHelper.ValidateCredentialsAsync(graphClient, credential.Username))
                throw new InvalidOperationException("Connection failed. Please check your saved credentials.");

            Credentials = credential;
            SelectedServer = viewModel.SelectedServer;

            // Each successful use of a saved entry is saved again, and the returned id replaces
            // the entry's id.
            try
            {
                var id = await _settingsService.SaveCredentialsAsync(Credentials);
                Credentials.Id = id;
            }
            catch
            {
                // Suppressed: a failure to persist credentials should not block
                // a successful sign-in.
            }

            viewModel.IsLoggedIn = true;
            SetStatus("Connected successfully!", false);
            Cursor = new Cursor(StandardCursorType.Arrow);
            viewModel.IsBusy = false;

            // Posted at Background priority so the layout changes triggered by IsLoggedIn settle
            // before the window recenters.
            Dispatcher.UIThread.Post(() => CenterToOwnerOrScreen(), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // The window stays open so the user can retry. The status line shows the message, and
            // the cursor and busy flag are restored.
            Result = DialogResult.Error;
            SetStatus(ex.Message, true);
            Cursor = new Cursor(StandardCursorType.Arrow);
            if (DataContext is ServerLoginWindowViewModel vm) vm.IsBusy = false;
        }
    }

    /// <summary>
    /// Deletes by the stored Id, then reloads the whole list from settings instead of removing the
    /// item locally, so the list and panel visibility follow the store.
    /// </summary>
    private async void DeleteSavedCredentialsItem_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not Credentials credential)
            return;

        try
        {
            await _settingsService.DeleteCredentialsAsync(credential.Id);
            await LoadSavedCredentialsAsync();
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this, ex.Message, "Error", false, "OK");
        }
    }

    private void LoginMode_Checked(object? sender, RoutedEventArgs e)
    {
        // A Checked event from any sender other than the checked manual radio switches back to
        // automatic mode.
        _isManualLogin = sender == ManualLoginRadio && ManualLoginRadio.IsChecked == true;
        SavedCredentialsPanel.IsVisible = !_isManualLogin && _savedCredentials.Count > 0;
        // Runs without being awaited. A later toggle cancels it through _layoutAnimCts.
        _ = AnimateToggleAsync(_isManualLogin);

        if (_isManualLogin)
            EmailTxt.Focus();
    }

    /// <summary>
    /// Animates the window width and the column spacing between the automatic
    /// layout (centre panel only) and the manual layout (centre + 14 + guide panel).
    /// </summary>
    private async Task AnimateToggleAsync(bool showManual)
    {
        _layoutAnimCts?.Cancel();
        _layoutAnimCts?.Dispose();
        _layoutAnimCts = new CancellationTokenSource();
        var ct = _layoutAnimCts.Token;

        // Step 1: size only the height to content; the width is animated manually.
        SizeToContent = SizeToContent.Height;

        // Show the web view hosting before measuring so its intrinsic width
        // factors into the final width calc.
        if (showManual)
        {
            // Panels are shown before measuring so the web view panel has a width. The source is
            // set only when empty, which is on first show or after a hide cleared it.
            ManualLoginPanel.IsVisible = true;
            ManualWebViewPanel.IsVisible = true;

            if (webView.Source is null)
            {
                webView.Source = new Uri("http://www.vendor.example/create-azure-app-tenant-id-client-id-secret-value.php");
            }
        }

        // Let the layout pass run once so the new geometry is measured
        // before we actually start animating.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        // Width is NaN while unset, so the rendered Bounds width is used as the starting point.
        var startWidth = double.IsNaN(Width) || Width <= 0 ? Bounds.Width : Width;
        var startSpacing = ContentGrid.ColumnSpacing;

        var autoW = AutoLoginPanel.Bounds.Width;
        var manualW = ManualWebViewPanel.Bounds.Width;
        var margin = ContentGrid.Margin;

        // Example: autoW 420, manualW 600 and margins of 20 each give 420 + 14 + 600 + 40 = 1074
        // for manual, and 420 + 40 = 460 for automatic.
        double targetWidth = autoW + (showManual ? 14 + manualW : 0) + margin.Left + margin.Right;

        // Respect the screen's working area.
        var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
        if (screen is not null)
        {
            // The width is capped at the working area minus 20, but the cap is never below 300.
            // With a 1024-wide area the cap is 1004, so 1074 becomes 1004.
            var maxW = Math.Max(300, screen.WorkingArea.Width - 20);
            targetWidth = Math.Min(targetWidth, maxW);
        }

        var targetSpacing = showManual ? 14d : 0d;

        const int durationMs = 180;
        const int steps = 18;

        // 18 frames at 180 / 18 = 10 ms each. At i = 9, t = 0.5 and eased = 1 - 0.125 = 0.875, so
        // width and spacing are 87.5% of the way to their targets.
        for (var i = 1; i <= steps; i++)
        {
            ct.ThrowIfCancellationRequested();
            var t = (double)i / steps;
            // ease-out cubic: 1 - (1-t)^3
            var eased = 1 - Math.Pow(1 - t, 3);
            Width = startWidth + (targetWidth - startWidth) * eased;
            ContentGrid.ColumnSpacing = startSpacing + (targetSpacing - startSpacing) * eased;

            // Keep the window centred while it resizes.
            CenterToOwnerOrScreen();

            await Task.Delay(durationMs / steps, ct);
        }

        // Snaps to the exact targets after the loop so the final frame's arithmetic leaves no
        // residue.
        Width = targetWidth;
        ContentGrid.ColumnSpacing = targetSpacing;

        // When returning to automatic mode, the panels are hidden only after the shrink so they
        // stay visible while the window narrows. Clearing the source unloads the page so the next
        // show loads it again.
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
    /// Positions are in physical pixels, so ClientSize is multiplied by the Scaling of the owner's
    /// screen. With no owner, a zero size or any exception, it falls back to CenterToScreen.
    /// </summary>
    private void CenterToOwnerOrScreen()
    {
        try
        {
            if (Owner is Window owner)
            {
                var screen = Screens?.ScreenFromWindow(owner) ?? Screens?.Primary;
                var workingArea = screen?.WorkingArea;
                var scaling = screen?.Scaling ?? 1.0;

                var parentPos = owner.Position;
                var parentW = (int)(owner.ClientSize.Width * scaling);
                var parentH = (int)(owner.ClientSize.Height * scaling);
                var thisW = (int)(ClientSize.Width * scaling);
                var thisH = (int)(ClientSize.Height * scaling);

                if (thisW <= 0 || thisH <= 0)
                {
                    CenterToScreen();
                    return;
                }

                // Example: owner at X 100 and 1200 wide with this window 1000 wide gives x = 100 +
                // (1200 - 1000) / 2 = 200.
                var x = parentPos.X + (parentW - thisW) / 2;
                var y = parentPos.Y + (parentH - thisH) / 2;

                if (workingArea.HasValue)
                {
                    // The Math.Max upper bound keeps max at least min, because Math.Clamp throws
                    // when max is less than min. A window wider than the area is pinned to its
                    // left or top edge.
                    x = Math.Clamp(x, workingArea.Value.X, Math.Max(workingArea.Value.X, workingArea.Value.Right - thisW));
                    y = Math.Clamp(y, workingArea.Value.Y, Math.Max(workingArea.Value.Y, workingArea.Value.Bottom - thisH));
                }

                Position = new PixelPoint(x, y);
                return;
            }
        }
        catch
        {
            // fall back to screen-center
        }

        CenterToScreen();
    }

    /// <summary>
    /// Centers in the working area of this window's own screen. It does nothing when no screen is
    /// found or the size is still zero.
    /// </summary>
    private void CenterToScreen()
    {
        try
        {
            var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
            if (screen is null) return;
            var scaling = screen.Scaling;
            var width = (int)(ClientSize.Width * scaling);
            var height = (int)(ClientSize.Height * scaling);
            if (width <= 0 || height <= 0) return;

            var workingArea = screen.WorkingArea;
            var x = workingArea.X + (workingArea.Width - width) / 2;
            var y = workingArea.Y + (workingArea.Height - height) / 2;
            x = Math.Clamp(x, workingArea.X, Math.Max(workingArea.X, workingArea.Right - width));
            y = Math.Clamp(y, workingArea.Y, Math.Max(workingArea.Y, workingArea.Bottom - height));
            Position = new PixelPoint(x, y);
        }
        catch
        {
            // ignore failing geometry reads
        }
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Only the header strip is draggable
        var pos = e.GetPosition(this);
        // Presses more than 44 units below the window top are ignored so clicks in the content
        // never move the window.
        if (pos.Y > 44) return;

        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Posts to the UI thread so it can be called from any continuation. An empty message hides the
    /// status line, and isError picks between the error brush and the normal brush.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        Dispatcher.UIThread.Post(() =>
        {
            StatusText.Text = message;
            StatusText.IsVisible = !string.IsNullOrWhiteSpace(message);
            StatusText.Foreground = isError
                ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D32F2F"), 1)
                : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1976D2"), 1);
        });
    }

    /// <summary>
    /// The manual branch builds Credentials from the text boxes with Id 0 and validates them. The
    /// automatic branch takes them from the registration result. Both then share the blank-field
    /// check, the save and the logged-in state.
    /// </summary>
    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not ServerLoginWindowViewModel viewModel)
                return;

            if (_isManualLogin)
            {
                Credentials = new Credentials(
                    0,
                    viewModel.SelectedServer,
                    EmailTxt.Text,
                    TenantTxt.Text,
                    ClientTxt.Text,
                    ClientSecretTxt.Text
                );

                if (string.IsNullOrEmpty(Credentials.Username) || !IsValidEmail(Credentials.Username))
                {
                    await MessageBox.ShowAsync(this, "Please enter a valid username", "Message", false, "OK");
                    EmailTxt.Focus();
                    return;
                }

                if (string.IsNullOrEmpty(Credentials.TenantId) ||
                    !Guid.TryParse(Credentials.TenantId, out _) ||
                    Credentials.TenantId.Length != 36)
                {
                    await MessageBox.ShowAsync(this, "Please enter a valid tenantId id", "Message", false, "OK");
                    TenantTxt.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(Credentials.ClientId) ||
                    !Guid.TryParse(Credentials.ClientId, out _) ||
                    Credentials.ClientId.Length != 36)
                {
                    await MessageBox.ShowAsync(this, "Please enter a valid client id", "Message", false, "OK");
                    ClientTxt.Focus();
                    return;
                }

                // The secret must be 40 to 88 characters inclusive, so 39 or 89 characters are
                // rejected.
                if (string.IsNullOrEmpty(Credentials.ClientSecret) ||
                    Credentials.ClientSecret.Length < 40 || Credentials.ClientSecret.Length > 88)
                {
                    await MessageBox.ShowAsync(this, "Please enter a valid client secret", "Message", false, "OK");
                    ClientSecretTxt.Focus();
                    return;
                }

                viewModel.IsBusy = true;
                SetStatus("Validating credentials...", false);
                Cursor = new Cursor(StandardCursorType.Wait);

                var graphClient = GraphOfficeHelper.CreateGraphClient(
                    Credentials.ClientId, Credentials.TenantId, Credentials.ClientSecret);

                var isValidated = await GraphOfficeHelper.ValidateCredentialsAsync(graphClient, Credentials.Username);

                if (!isValidated)
                    throw new InvalidOperationException("Connection failed. Please check your credentials.");

                SelectedServer = viewModel.SelectedServer;
            }
            else
            {
                viewModel.IsBusy = true;
                SelectedServer = viewModel.SelectedServer;
                SetStatus("Opening Microsoft sign-in...", false);
                Cursor = new Cursor(StandardCursorType.Wait);

                // The result carries Success, ErrorMessage, UserEmail, TenantId, ClientId and
                // ClientSecret. A failure is reported in the status line and does not throw.
                var result = await new AzureAppRegistrationHelper().RegisterOrRetrieveAppAsync();

                if (!result.Success)
                {
                    Result = DialogResult.None;
                    SetStatus(result.ErrorMessage ?? "Connection failed.", true);
                    Cursor = new Cursor(StandardCursorType.Arrow);
                    viewModel.IsBusy = false;
                    return;
                }

                Credentials = new Credentials(0, viewModel.SelectedServer, result.UserEmail, result.TenantId, result.ClientId, result.ClientSecret);
            }

            // Catches a registration that reported success but left a field blank. On the manual
            // path, a secret of 40 or more spaces also ends here.
            if (string.IsNullOrWhiteSpace(Credentials.TenantId) ||
                string.IsNullOrWhiteSpace(Credentials.ClientId) ||
                string.IsNullOrWhiteSpace(Credentials.ClientSecret))
            {
                Result = DialogResult.None;
                SetStatus("Connection succeeded, but required app credentials could not be obtained.", true);
                Cursor = new Cursor(StandardCursorType.Arrow);
                viewModel.IsBusy = false;
                return;
            }

            try
            {
                var id = await _settingsService.SaveCredentialsAsync(Credentials);
                Credentials.Id = id;
            }
            catch
            {
                // Suppressed: a failure to persist credentials should not block
                // a successful sign-in.
            }

            viewModel.IsLoggedIn = true;
            SetStatus("Connected successfully! Enter target mailbox and start migration.", false);
            Cursor = new Cursor(StandardCursorType.Arrow);
            viewModel.IsBusy = false;

            Dispatcher.UIThread.Post(() => CenterToOwnerOrScreen(), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Result = DialogResult.Error;
            SetStatus(ex.Message, true);
            Cursor = new Cursor(StandardCursorType.Arrow);
            if (DataContext is ServerLoginWindowViewModel vm) vm.IsBusy = false;
        }
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return string.Equals(addr.Address, email, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// The only place Result becomes Ok.
    /// </summary>
    private void ContinueButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Ok;
        Close();
    }
}
