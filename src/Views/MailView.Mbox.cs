/*
 * Handles user interaction for the mail view's two tables: a download view, active when
 * MboxMappingPanel or MBOXFoldersPanel is visible, and an email view. Handlers read the
 * MailViewModel from DataContext and either forward the selection to its commands or await one of
 * its preparation methods. A non-empty returned path becomes WebViewSource and switches to the
 * content tab. Because the active view is derived from panel visibility, OpenMboxResults changes
 * how the key and filter handlers behave. The file also builds attachment cards in code and drives
 * a bottom-right hover overlay hidden by a two-second timer held in _hoverHideTimer.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using RalmeRex.Controls;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace RalmeRex.Views;

public partial class MailView : UserControl
{
    public MailView()
    {
        InitializeComponent();
        // Dossier tabs are cleared whenever the data context changes, so tabs opened for a
        // previous view model are not kept.
        DataContextChanged += (_, _) => DossierPanel.ClearTabs();
    }

    // ── Filter selected messages ────────────────────────────────────────────

    private void FilterSelected_Click(object? sender, RoutedEventArgs e)
    {
        var vm = MailViewModel;
        if (vm is null) return;

        // Try DataGrid CellSelection first (mouse clicks)
        if (IsDownloadViewActive && MboxMessagesTable is { IsVisible: true } dg)
        {
            // CellSelection has one entry per selected cell, so several cells in one row repeat
            // its index; Distinct collapses them, e.g. cells in rows 3, 3 and 5 give rows 3 and 5.
            var selectedIndices = dg.CellSelection.Select(cell => cell.RowIndex).Distinct().ToList();
            if (selectedIndices.Count > 0)
            {
                foreach (var idx in selectedIndices)
                {
                    // Indices outside MboxMappingMessages are skipped. Existing IsSelected flags
                    // are never cleared here, so the selection only grows.
                    if (idx >= 0 && idx < vm.MboxMappingMessages.Count)
                        vm.MboxMappingMessages[idx].IsSelected = true;
                }
                vm.UpdateSelectedMboxCount();
                e.Handled = true;
                return;
            }
        }

        // Fallback: collect already-selected messages from the ViewModel (for OLM MIME messages)
        if (IsDownloadViewActive)
        {
            // Reached when the grid is hidden or has no selected cells; it recounts existing
            // flags, and if none are set, control falls through to the email view check.
            if (vm.MboxMappingMessages.Any(m => m.IsSelected))
            {
                vm.SelectedMboxCount = vm.MboxMappingMessages.Count(m => m.IsSelected);
                e.Handled = true;
                return;
            }
        }

        // Email view table
        if (EmailMessagesPanel.IsVisible)
        {
            // The email table is looked up by name at run time; if it is absent, nothing is
            // filtered.
            var emailTable = this.FindControl<DataGrid>("EmailMessagesTable");
            if (emailTable is not null)
            {
                var indices = emailTable.CellSelection.Select(cell => cell.RowIndex).Distinct().ToList();
                // The command receives the distinct row indices as its parameter.
                if (indices.Count > 0)
                    vm.FilterSelectedMessagesCommand?.Execute(indices);
            }
        }

        // The event is marked handled even when nothing was filtered.
        e.Handled = true;
    }

    // ── Dropdown menu event handlers ──────────────────────────────────────

    private void EmailInfo_Click(object? sender, RoutedEventArgs e)
    {
        var vm = MailViewModel;
        // Acts only with a selected message; a null command is skipped by the null-conditional
        // call.
        if (vm?.SelectedMessage is not null)
            vm.OpenEmailInfoCommand?.Execute(vm.SelectedMessage);
        e.Handled = true;
    }

    private void OpenAttachment_Click(object? sender, RoutedEventArgs e)
    {
        var vm = MailViewModel;
        if (vm?.SelectedAttachment is not null)
            vm.OpenAttachmentCommand?.Execute(vm.SelectedAttachment);
        e.Handled = true;
    }

    private void SaveAttachment_Click(object? sender, RoutedEventArgs e)
    {
        var vm = MailViewModel;
        if (vm?.SelectedAttachment is not null)
            vm.SaveAttachmentCommand?.Execute(vm.SelectedAttachment);
        e.Handled = true;
    }

    /// <summary>
    /// Async void handler, so exceptions are caught below rather than left to escape the event.
    /// </summary>
    private async void OpenOlmExtract_Click(object? sender, RoutedEventArgs e)
    {
        var vm = MailViewModel;
        if (vm is null) return;

        // Get the button reference before any async operations
        var btn = sender as Button;

        try
        {
            vm.IsLoading = true;
            // The button is disabled while preparation runs, so repeated clicks cannot start a
            // second run.
            if (btn is not null) btn.IsEnabled = false;
            var folder = await vm.PrepareForInAppPreviewAsync();
            if (!string.IsNullOrEmpty(folder))
            {
                // A path that is not absolute makes the Uri constructor throw, which the catch
                // below absorbs.
                vm.WebViewSource = new Uri(folder, UriKind.Absolute);
                vm.IsEmailContentTabSelected = true;
            }
        }
        catch (Exception ex)
        {
            // Failures are written only to debug output; the user sees no message.
            System.Diagnostics.Debug.WriteLine($"OpenOlmExtract_Click: {ex}");
        }
        finally
        {
            // The finally block restores the loading flag and the button whether preparation
            // succeeded or failed.
            vm.IsLoading = false;
            if (btn is not null) btn.IsEnabled = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Shows only the mapping panel and hides every email panel; IsDownloadViewActive then becomes
    /// true, so key and filter handling take the download branch.
    /// </summary>
    public void OpenMboxResults()
    {
        ViewToggleGroup.Margin = new Thickness(0);
        ViewToggleEmailButton.IsVisible = false;
        MboxMappingPanel.IsVisible = true;
        EmailMessagesPanel.IsVisible = false;
        EmailContentPanel.IsVisible = false;
        EmailTabContentPanel.IsVisible = false;
        EmailInfoPanel.IsVisible = false;
    }

    public MailViewModel? MailViewModel => DataContext as MailViewModel;

    private bool IsDownloadViewActive
        => MboxMappingPanel.IsVisible || MBOXFoldersPanel.IsVisible;

    // ── Batch selection: Enter / Shift+Arrow ──────────────────────────────

    /// <summary>Select multiple rows with Shift+Arrow, open preview with Enter.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = MailViewModel;
        if (vm is null) return;

        if (IsDownloadViewActive)
        {
            // Enter opens a preview and Shift+Up/Down extends the selection by one row; other keys
            // stay unhandled and reach default handling.
            switch (e.Key)
            {
                case Key.Enter:
                    OpenEmailInMainContent();
                    e.Handled = true;
                    break;
                // The when guards let unshifted arrows fall through unhandled, keeping the grid's
                // normal navigation.
                case Key.Down when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                case Key.Up when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                    vm.ExtendMboxSelection(e.Key == Key.Down ? 1 : -1);
                    e.Handled = true;
                    break;
            }
        }
        else
        {
            switch (e.Key)
            {
                // In the email view Enter opens the info view for the selected message instead of
                // a preview.
                case Key.Enter:
                    if (vm.SelectedMessage is not null)
                        vm.OpenEmailInfoCommand?.Execute(vm.SelectedMessage);
                    e.Handled = true;
                    break;
                case Key.Down when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                case Key.Up when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                    vm.ExtendMboxSelection(e.Key == Key.Down ? 1 : -1);
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Async void with no try block, so an exception from an awaited call is not caught here.
    /// </summary>
    private async void OpenEmailInMainContent()
    {
        var vm = MailViewModel;
        if (vm is null) return;

        if (IsDownloadViewActive)
        {
            // Only the row of the first selected cell is used; the range check below returns early
            // for any row outside the list.
            var idx = MboxMessagesTable.CellSelection.SelectedIndexes.FirstOrDefault().RowIndex;
            var messages = vm.MboxMappingMessages;
            var selected = idx >= 0 && idx < messages.Count ? messages[idx] : null;
            if (selected is null) return;

            var statusMode = selected.SourceNode.Metadata1;
            // These three status values route the row to a status page instead of a message
            // preview.
            if (statusMode == "ExcludedByAge" || statusMode == "ExcludedByFilter" || statusMode == "SentByDateGroup")
            {
                var matchedPath = selected.MatchedDbPath;
                // A null MboxMessageBytes is passed as an empty array.
                var statusResult = await vm.PrepareEmbeddedStatusViewAsync(vm.MboxMessageBytes ?? [], matchedPath);
                if (!string.IsNullOrEmpty(statusResult))
                {
                    vm.WebViewSource = new Uri(statusResult, UriKind.Absolute);
                    vm.IsEmailContentTabSelected = true;
                }
                // Returning here keeps status rows from reaching the container preview below.
                return;
            }

            // A null container id is coalesced to empty, so the next check rejects both null and
            // empty.
            var matchedCid = selected.MatchedContainerId ?? "";
            var containerType = selected.ContainerType;
            if (string.IsNullOrEmpty(matchedCid)) return;

            var result = await vm.PrepareEmbeddedPreviewFromMessageTreeAsync(matchedCid, containerType);
            if (!string.IsNullOrEmpty(result))
            {
                vm.WebViewSource = new Uri(result, UriKind.Absolute);
                vm.IsEmailContentTabSelected = true;
            }
        }
        else
        {
            if (vm.SelectedMessage is null) return;
            var result = await vm.PrepareEmbeddedPreviewAsync(vm.SelectedMessage);
            if (!string.IsNullOrEmpty(result))
            {
                vm.WebViewSource = new Uri(result, UriKind.Absolute);
                vm.IsEmailContentTabSelected = true;
            }
        }
    }

    // ── Attachment card ───────────────────────────────────────────────────

    public Control BuildAttachmentCard()
    {
        // Every binding in the card has no explicit source, so each resolves against the card's
        // DataContext, which must carry FileName.
        var card = new Border();
        card.Classes.Add("attachmentCard");

        // Three columns: icon and menu button size to content, and the info panel takes the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = grid;

        var fileIcon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(fileIcon, 0);
        // If the converter resource is missing, the as cast yields null and the binding runs
        // without a converter.
        fileIcon.Bind(PathIcon.DataProperty, new Binding("FileName")
        {
            Converter = this.FindResource("FileNameToIconConverter") as IValueConverter
        });
        grid.Children.Add(fileIcon);

        var infoPanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);

        var nameText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        infoPanel.Children.Add(nameText);

        var sizeText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.6
        };
        // A binding with no path passes the whole data item to the converter, which produces the
        // size text.
        sizeText.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("MapiAttachmentToSizeConverter") as IValueConverter
        });
        infoPanel.Children.Add(sizeText);

        var menuButton = new Button
        {
            Background = Brushes.Transparent,
            Width = 28,
            Height = 28,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(menuButton, 2);

        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

        var openItem = new MenuItem
        {
            Header = "Open",
            Icon = new PathIcon { Data = this.FindResource("OpenRegular") as Geometry }
        };
        // An empty Binding sets CommandParameter to the card's data item, which the Click handler
        // reads as the attachment.
        openItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        openItem.Click += (_, args) =>
        {
            // Nothing runs while the parameter is still null, such as before the data context is
            // set.
            if (openItem.CommandParameter is { } attachment)
                MailViewModel?.OpenAttachmentCommand?.Execute(attachment);
            args.Handled = true;
        };
        flyout.Items.Add(openItem);

        var saveItem = new MenuItem
        {
            Header = "Save",
            Icon = new PathIcon { Data = this.FindResource("SaveRegular") as Geometry }
        };
        saveItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        saveItem.Click += (_, args) =>
        {
            if (saveItem.CommandParameter is { } attachment)
                MailViewModel?.SaveAttachmentCommand?.Execute(attachment);
            args.Handled = true;
        };
        flyout.Items.Add(saveItem);

        menuButton.Flyout = flyout;
        menuButton.Content = new PathIcon
        {
            Data = this.FindResource("ChevronDownRegular") as Geometry,
            Width = 12
        };
        grid.Children.Add(menuButton);

        return card;
    }

    // ── Hover ComboActions overlay ────────────────────────────────────────

    private void LayoutRoot_PointerMoved(object? sender, PointerEventArgs e)
    {
        var vm = MailViewModel;
        if (vm is null) return;

        var pos = e.GetPosition(LayoutRoot);
        var h = LayoutRoot.Bounds.Height;
        var w = LayoutRoot.Bounds.Width;

        // Large hit area: 100px tall, 200px wide — covers the bar and surrounding space
        var hitH = 100.0;
        var hitW = 200.0;
        // The zone spans the bottom 100px, extends 20px below the bottom edge, and covers the
        // rightmost 200px; with height 600 and width 800, Y must be 500–620 and X at least 600.
        var inZone = pos.Y >= h - hitH && pos.Y <= h + 20 && pos.X >= w - hitW;

        if (inZone)
        {
            vm.ShowHoverActions = true;
            // Any pending hide is cancelled, so the overlay stays up while the pointer remains in
            // the zone.
            CancelHoverHideTimer();
        }
        else if (vm.ShowHoverActions && _hoverHideTimer is null)
        {
            // A timer is created only if none is pending, so further moves outside do not restart
            // it; the overlay hides two seconds after the first exit.
            _hoverHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _hoverHideTimer.Tick += (_, _) =>
            {
                // The tick hides the overlay and cancels the timer, so it fires once.
                vm.ShowHoverActions = false;
                CancelHoverHideTimer();
            };
            _hoverHideTimer.Start();
        }
    }

    private void CancelHoverHideTimer()
    {
        // Stopping and clearing the field lets the next exit from the zone create a fresh timer.
        _hoverHideTimer?.Stop();
        _hoverHideTimer = null;
    }

    /// <summary>
    /// Null means no hide is pending; LayoutRoot_PointerMoved relies on this to start only one
    /// timer at a time.
    /// </summary>
    private DispatcherTimer? _hoverHideTimer;
}
