/*
 * Checks the application license when the window opens, then either closes the app or records the
 * demo state and license tier in the title, App and view model. After that it keeps view-model
 * state in step with tab changes and resizing. The Exit flag links the license check to
 * Window_Closing: while it is false, every close request is cancelled and becomes a confirmation
 * prompt, so code that must close without asking sets it first. On Windows the window is fitted to
 * the screen work area through user32 calls, and on Linux the native title bar is used.
 */
using System;
using Aspose.Email;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System.ComponentModel;
using System.Runtime.InteropServices;
using TreeksLicensingLibrary2;
using TreeksLicensingLibrary2.EasyIntegration;

namespace RalmeRex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created in the constructor. MainWindow_Opened reads its MyLicense and hands the same
    /// instance to the license dialog.
    /// </summary>
    public TLLInterface tlli;

    public MainWindow()
    {
        InitializeComponent();

        // The license check and the Windows resizing run only after the window has opened, in
        // MainWindow_Opened.
        Opened += MainWindow_Opened;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            UseNativeTitleBar();
        }

        // The license file is read from an embedded asset, and the using block disposes the stream
        // once SetLicense has read it.
        using (var stream = ResourceHelper.GetResourceStream("Assets/Aspose.Email.NET.lic"))
        {
            var license = new Aspose.Email.License();
            license.SetLicense(stream);
        }

        tlli = new TLLInterface(
            TLLIntegrationHelper.InitChunk,
            "YOUR_LICENSE_KEY",
            false
        );
    }

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            AdjustWindowSizeForTaskbar();
        }

        // A null license leads to the license dialog. Afterwards the window closes whatever the
        // outcome, and the message appears only when the dialog did not return Ok.
        if (tlli.MyLicense == null)
        {
            OnlineLicenseWindow licenseWindow = new OnlineLicenseWindow(tlli);
            await licenseWindow.ShowDialog(this);
            if (licenseWindow.Result != DialogResult.Ok)
            {
                await MessageBox.ShowAsync(this, "This application can't run without valid license.", "Message", false, "OK");
            }

            // Exit is set before Close so that Window_Closing skips its confirmation prompt.
            Exit = true;
            Close();
        }
        else
        {
            if (tlli.MyLicense.IsDemo)
            {
                Title = "NordeLix OLM to Office 365 Migration Tool v2.4 - Demo Version";
            }
            else
            {
                // IsDemo starts as true, so only a non-demo license clears it.
                IsDemo = false;

                bool b = tlli.MyLicense.AllowedFeatures.Contains("Business");
                bool e1 = tlli.MyLicense.AllowedFeatures.Contains("Enterprize");
                
                // A license with neither "Business" nor "Enterprize" counts as personal. When both
                // are present, the title shows Business.
                App.IsPersonalLicense = !(b || e1);

                Title = "NordeLix OLM to Office 365 Migration Tool v2.4 - " + (b == true ? "Business License" : e1 == true ? "Enterprize License" : "Personal License");
            }

            var viewModel = (this.DataContext as MainWindowViewModel);
            // Without a MainWindowViewModel, neither the view model nor App.IsDemo receives the
            // demo state.
            if (viewModel != null)
            {
                viewModel.IsDemo = IsDemo;
                App.IsDemo = IsDemo;
            }
        }
    }

    /// <summary>
    /// Matches the Win32 RECT layout: four ints in Left, Top, Right, Bottom order, filled in by the
    /// user32 calls.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private const int SPI_GETWORKAREA = 0x0030;
    private const int SWP_NOZORDER = 0x0004;
    private const int SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref RECT pvParam, uint fWinIni);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    private void AdjustWindowSizeForTaskbar()
    {
        // If no native handle is available, the window size is left unchanged.
        if (TryGetPlatformHandle() is IPlatformHandle handle)
        {
            nint hWnd = handle.Handle;

            // Obtain the screen work area (excluding the taskbar)
            RECT workArea = new();
            SystemParametersInfo(SPI_GETWORKAREA, 0, ref workArea, 0);

            // Get the target window dimensions
            GetWindowRect(hWnd, out RECT rect);

            // Adjust the appWindow to the work area size
            int desiredWidth = workArea.Right - workArea.Left;
            // Example: a work area from (0,0) to (1920,1040) gives a window of 1920 by 1039 placed
            // at (0,0).
            int desiredHeight = workArea.Bottom - workArea.Top - 1;

            // The insert-after argument 0 is ignored because SWP_NOZORDER keeps the current
            // stacking order. SWP_NOACTIVATE leaves focus where it is.
            SetWindowPos(hWnd, 0,
                         workArea.Left,
                         workArea.Top,
                         desiredWidth,
                         desiredHeight,
                         SWP_NOZORDER | SWP_NOACTIVATE);
        }
    }

    public bool IsDemo = true;
    public bool Exit = false;

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Only a left-button press starts dragging the window by its custom title bar.
            BeginMoveDrag(e);
        }
    }

    private void UseNativeTitleBar()
    {
        // Use the native title bar.
        ExtendClientAreaTitleBarHeightHint = -1;
        // Called only on Linux, from the constructor.
        ExtendClientAreaToDecorationsHint = false;
    }

    private async void TabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection events bubble up from nested selectors, so only events whose source is a
        // TabControl are handled.
        var tab = e.Source as TabControl;
        if (tab != null)
        {
            var mainWindowViewModel = this.DataContext as MainWindowViewModel;
            if (mainWindowViewModel != null)
            {
                var mailView = mainWindowViewModel.MailView;
                if (mailView != null)
                {
                    // The mail viewer is initialized again every time the first tab is selected.
                    if (tab.SelectedIndex == 0)
                    {
                        mailView.InitializeMailViewer();
                    }
                }
            }
        }
    }

    private void Window_Resized(object? sender, WindowResizedEventArgs e)
    {
        bool isMaximized = WindowState == WindowState.Maximized;
        if (DataContext is MainWindowViewModel mainViewModel)
        {
            // The month view's DataContext must be a MonthViewModel. The maximized flag is pushed
            // to it and to each of its days.
            var monthView = (MonthViewModel)mainViewModel.CalendarView.MonthView.DataContext!;
            monthView.IsMaximized = isMaximized;
            foreach (CalendarDay calendarDay in monthView.CalendarDays)
            {
                calendarDay.IsMaximized = isMaximized;
            }
        }
    }

    private async void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (Exit != true)
        {
            // The close must be cancelled before the await, because the handler hands control back
            // to Avalonia there. Confirming sets Exit and calls Close again, and that second
            // request passes this check.
            e.Cancel = true;
            var result = await MessageBox.ShowAsync(
                this,
                "Are you sure you want to close this application?",
                "Confirm",
                true,
                "Yes"
            );

            if (result == MessageBox.MessageBoxResult.Ok)
            {
                Exit = true;
                Close();
            }
        }
    }
}
