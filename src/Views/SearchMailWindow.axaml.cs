/*
 * Code-behind for a mail search dialog. It validates the search form held in a SearchMailViewModel
 * before starting its search, opens a read-only preview for a double-tapped result row, and passes
 * checked results to an export dialog. The view model is created in the constructor with an empty
 * node collection, and each handler reaches it through DataContext, doing nothing if DataContext
 * holds another type. Message boxes and dialogs are shown modally over HostWindow.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection.Metadata;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;

namespace RalmeRex;

public partial class SearchMailWindow : Window
{
    /// <summary>
    /// Resolves the top level containing this control; it serves as the owner for every modal
    /// dialog and message box opened here.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
    public SearchMailWindow()
    {
        InitializeComponent();
        DataContext = new SearchMailViewModel(new System.Collections.ObjectModel.ObservableCollection<TreeNode>());
    }
    private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Starts a system move-drag, so pressing on the border and dragging moves the window.
        BeginMoveDrag(e);
    }
    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private async void DataGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // e.Source is the element actually tapped, such as a cell's content, whose DataContext
            // is inherited from the row item; taps on headers or empty space carry no
            // SearchMessageInfo and are ignored.
            if (sender is DataGrid && (e.Source as Control) is Control control &&
                control.DataContext is SearchMessageInfo msgInfo)
            {
                var mapiMsg = msgInfo.Message;

                // The sender name falls back to the SMTP address, DisplayTo takes only the first
                // recipient, and the date falls back to ClientSubmitTime when DeliveryTime is
                // DateTime.MinValue. BodyHtml prefers Body when it already looks like HTML, then a
                // non-blank BodyHtml, then Body or an empty string. HasAttachment ignores
                // attachments that have a content ID property.
                var viewInfo = new MessageInfo
                {
                    SenderName = string.IsNullOrWhiteSpace(mapiMsg.SentRepresentingName)
                        ? mapiMsg.SentRepresentingSmtpAddress
                        : mapiMsg.SentRepresentingName,
                    SenderEmail  = mapiMsg.SentRepresentingSmtpAddress,
                    DisplayTo    = mapiMsg.Recipients.Count > 0 ? mapiMsg.Recipients[0].EmailAddress : string.Empty,
                    Subject      = string.IsNullOrEmpty(mapiMsg.Subject) ? "(no subject)" : mapiMsg.Subject,
                    Body         = await PdfHelper.ExtractTextWithAngleSharpAsync(mapiMsg.Body ?? ""),
                    BodyHtml     = PdfHelper.IsHtml(mapiMsg.Body)
                                    ? mapiMsg.Body
                                    : !string.IsNullOrWhiteSpace(mapiMsg.BodyHtml)
                                        ? mapiMsg.BodyHtml
                                        : mapiMsg.Body ?? "",
                    DateTime     = mapiMsg.DeliveryTime != DateTime.MinValue
                                    ? mapiMsg.DeliveryTime
                                    : mapiMsg.ClientSubmitTime,
                    RandomColor  = ColorHelper.GetRandomColor(),
                    HasAttachment = mapiMsg.Attachments.Any(a =>
                                        a.Properties[Aspose.Email.Mapi.KnownPropertyList.AttachContentId] == null),
                    Attachments  = mapiMsg.Attachments?.ToList() ?? new(),
                    IsRead       = mapiMsg.Flags.HasFlag(Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_READ),
                    EntryId      = string.Empty
                };

                var previewVm = new MessagePreviewViewModel(mapiMsg, viewInfo);
                var previewWindow = new MessagePreviewWindow { DataContext = previewVm };
                // Awaits until the preview dialog is closed.
                await previewWindow.ShowDialog(HostWindow);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from text extraction or from opening the dialog are logged and swallowed,
            // because nothing can await this async void handler to catch them.
            ErrorLogService.Log(ex);
        }
    }

    private async void SearchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SearchMailViewModel vm)
        {
            // At least one folder in the tree must be checked before any other criterion is
            // checked.
            bool isAnyNodeChecked = vm.IsAnyNodeChecked(vm.Nodes);
            if (!isAnyNodeChecked)
            {
                await MessageBox.ShowAsync(HostWindow, "Please select at least one folder to search from the folder tree.", "Message");
                return;
            }
            // This check and the next one require a start date and an end date together, or
            // neither.
            if (vm.StartDate != null)
            {
                if (vm.EndDate == null)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please select both start dates and end dates to search the messages.", "Message");
                    return;
                }
            }
            if (vm.EndDate != null)
            {
                if (vm.StartDate == null)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please select both start dates and end dates to search the messages.", "Message");
                    return;
                }
            }
            else
            {
                // Without a date range, at least one text field or checkbox must be set; for
                // example, only a Subject value is enough to search.
                if (string.IsNullOrEmpty(vm.From) &&
                    string.IsNullOrEmpty(vm.To) &&
                    string.IsNullOrEmpty(vm.Subject) &&
                    string.IsNullOrEmpty(vm.HasWords) &&
                    vm.IsReadChecked == false &&
                    vm.IsUnreadChecked == false &&
                    vm.IsHasAttachmentChecked == false)
                {
                    if (vm.StartDate == null || vm.EndDate == null)
                    {
                        await MessageBox.ShowAsync(HostWindow, "Please provide at least one search criterion from the search options.", "Message");
                        return;
                    }
                }
            }
            if (vm.StartDate != null)
            {
                if (vm.EndDate != null)
                {
                    // Only the date parts are compared, so a start and an end on the same calendar
                    // day pass regardless of their times.
                    if (vm.StartDate.Value.Date > vm.EndDate.Value.Date)
                    {
                        await MessageBox.ShowAsync(HostWindow, "Please select valid dates, the start date must be smaller than the end date.", "Message");
                        return;
                    }
                }
            }
            // Runs only after every validation above has passed.
            await vm.SearchCommand();
        }
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        // In demo mode, export is refused before any selection is read.
        if (App.IsDemo)
        {
            await Views.MessageBox.ShowAsync(HostWindow, "You are using the demo version of the software, Please activate the software by purchasing a suitable license to use this feature.", title: "Message");
            return;
        }
        if (DataContext is SearchMailViewModel vm)
        {
            // Takes the checked rows from FilteredMessages and unwraps each one to its underlying
            // message for the export view model.
            var checkedMessages = vm.FilteredMessages
                .Where(msg => msg.IsChecked)
                .Select(msg => msg.Message)
                .ToList();

            if (checkedMessages.Count > 0)
            {
                var viewModel = new SelectedExportViewModel(checkedMessages);
                var window = new SelectedExportWindow
                {
                    DataContext = viewModel
                };
                await window.ShowDialog(HostWindow);
            }
            else
            {
                // Nothing is exported when no row is checked.
                await MessageBox.ShowAsync(HostWindow, "Please select message(s) to migrate.", title: "Message");
            }
        }
    }
}
