/*
 * Code-behind for a dialog the user can drag by pressing on a border element. OK stores
 * DialogResult.Ok in Result and closes; the close button closes without setting Result, so callers
 * read Result after closing to tell the two apart. A third button opens a help page in the default
 * browser.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Media;
using RalmeRex.Helpers.Enums;
using System.Diagnostics;

namespace RalmeRex
{
    public partial class InPlaceArchiveWindow : Window
    {
        /// <summary>
        /// Set only by the OK handler. After the close button it keeps its earlier or default
        /// value.
        /// </summary>
        public DialogResult Result { get; private set; }

        public InPlaceArchiveWindow()
        {
            InitializeComponent();
        }

        private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Hands the move to the windowing system, which is why it runs inside the
            // pointer-pressed event.
            BeginMoveDrag(e);
        }

        private void CloseBtn_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            this.Result = DialogResult.Ok;
            if (this.Result == DialogResult.Ok)
            {
                this.Close();
            }
        }

        private void LearnMoreButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser. Any
                // launch failure is ignored and the dialog stays open.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/blogs/how-to-enable-disable-archive-mailbox-office-365/",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
