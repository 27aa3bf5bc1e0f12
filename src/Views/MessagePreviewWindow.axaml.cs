/*
 * Preview window for one MAPI message and its attachments: it can be dragged, closed, and offers
 * menu actions to open or save an attachment, save the message, or print it. Each action handler
 * takes its attachment or message from the sender MenuItem's CommandParameter and does nothing if
 * that is missing or of another type. Every action except closing first checks App.IsDemo and, in
 * demo mode, only shows a license notice. Saving the message copies the represented-sender fields
 * onto the sender fields, converts the message to a MailMessage, then picks the output format from
 * the extension of the file the user chose.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using RalmeRex.Helpers;
using RalmeRex.ViewModels;
using RalmeRex.ViewModels.Items;
using RalmeRex.Views.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MessageBox = RalmeRex.Views.MessageBox;
namespace RalmeRex
{
    public partial class MessagePreviewWindow : Window
    {
        public MessagePreviewWindow()
        {
            InitializeComponent();
        }
     
     
        /// <summary>
        /// Resolves this control's TopLevel as a Window, or null when it is not one; it is used as
        /// the owner of message boxes and as the source of the storage provider.
        /// </summary>
        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
        private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Starts a platform move-drag from the pointer press, so pressing on the border and
            // dragging moves the whole window.
            BeginMoveDrag(e);
        }
        private async void OpenAttachment_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // Demo gate: in demo mode the feature is blocked and only a license notice is
                // shown.
                if (App.IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                    return;
                }
                // The attachment comes from the menu item's CommandParameter; any other sender or
                // parameter type skips the action silently.
                if (sender is MenuItem btn &&
                    btn.CommandParameter is MapiAttachment attachment)
                {
                    await FileHelper.SaveAndOpenAttachment(attachment);
                }
            }
            catch (Exception)
            {
            }
        }
        private async void SaveAttachment_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                if (App.IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                    return;
                }
                var topLevel = HostWindow;
                // Without a host window there is no StorageProvider for the save picker, so the
                // save is abandoned.
                if (topLevel is null) return;
                if (sender is MenuItem mi &&
                    mi.CommandParameter is MapiAttachment attachment)
                {
                    // GetExtension keeps the leading dot, e.g. "report.pdf" gives ".pdf", so the
                    // picker offers "PDF File" with pattern "*.pdf"; a name without an extension
                    // gives "", which yields the label " File" and the pattern "*".
                    string ext = System.IO.Path.GetExtension(attachment.FileName) ?? string.Empty;
                    // A null or blank attachment name falls back to "Attachment" as the suggested
                    // file name.
                    string initialName = string.IsNullOrWhiteSpace(attachment.FileName)
                        ? "Attachment"
                        : attachment.FileName;

                    var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                        new Avalonia.Platform.Storage.FilePickerSaveOptions
                        {
                            Title = "Save Attachment",
                            SuggestedFileName = initialName,
                            DefaultExtension = ext,
                            ShowOverwritePrompt = true,
                            FileTypeChoices = new List<Avalonia.Platform.Storage.FilePickerFileType>
                              {
                                  new Avalonia.Platform.Storage.FilePickerFileType($"{ext.TrimStart('.').ToUpper()} File")
                                  {
                                      Patterns = [$"*{ext}"],
                                      MimeTypes = new[]
                                      {
                                          !string.IsNullOrEmpty(attachment.MimeTag)
                                              ? attachment.MimeTag
                                              : "application/octet-stream"
                                      }
                                  }
                              }
                        });

                    // The picker returns null when the user cancels, in which case nothing is
                    // written.
                    if (file is not null)
                    {
                        // The picked file's stream is disposed when this block ends, after the
                        // attachment has written its content into it.
                        await using var stream = await file.OpenWriteAsync();
                        attachment.Save(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(HostWindow, $"Could not save the attachment: {ex.Message}", "Error");
            }
        }
        private async void SaveMessage_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                if (App.IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                    return;
                }
                // Only a MenuItem whose CommandParameter is a MapiMessage proceeds.
                if (!(sender is MenuItem mi &&
                mi.CommandParameter is MapiMessage mapiMessage))
                    return;

                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.StorageProvider is null) return;
                var subject = string.IsNullOrEmpty(mapiMessage.Subject) ? "(no subject)" : mapiMessage.Subject;

                // Splitting on invalid file-name characters and joining with "_" replaces each one
                // with an underscore, e.g. "Re: Q1/Q2" becomes "Re_ Q1_Q2" on Windows.
                subject = string.Join("_", subject.Split(System.IO.Path.GetInvalidFileNameChars()));

                // The suggested name is cut to 25 characters; "(no subject)" has 12 and is kept
                // whole.
                var initialName = subject.Length > 25 ? subject.Substring(0, 25) : subject;
                // EML is listed first and is also the default extension, so it is the format used
                // unless another type is chosen.
                string defExt = ".eml";
                var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                  new Avalonia.Platform.Storage.FilePickerSaveOptions
                  {
                      Title = "Save Message",
                      SuggestedFileName = initialName,
                      DefaultExtension = defExt,
                      ShowOverwritePrompt = true,
                      FileTypeChoices = new List<Avalonia.Platform.Storage.FilePickerFileType>
                  {
                      new Avalonia.Platform.Storage.FilePickerFileType($"{defExt.TrimStart('.').ToUpper()} Format")
                          {
                              Patterns = [$"*{defExt}"]
                          },
                      new Avalonia.Platform.Storage.FilePickerFileType("EMLX Format")
                          {
                              Patterns = ["*.emlx"]
                          },
                      new Avalonia.Platform.Storage.FilePickerFileType("MSG Format")
                          {
                              Patterns = ["*.msg"]
                          },
                      new Avalonia.Platform.Storage.FilePickerFileType("PDF Format")
                          {
                              Patterns = ["*.pdf"]
                          },
                      new Avalonia.Platform.Storage.FilePickerFileType("HTML Format")
                          {
                              Patterns = ["*.html"]
                          },
                      new Avalonia.Platform.Storage.FilePickerFileType("MHTML Format")
                          {
                              Patterns = ["*.mhtml"]
                          },
                      new Avalonia.Platform.Storage.FilePickerFileType("Outlook Template Format")
                          {
                              Patterns = ["*.oft"]
                          }
                  }
                  });
                if (file is not null)
                {
                    // Copies the sent-representing name and addresses onto the sender fields
                    // before conversion, so the saved output shows the represented sender; this
                    // changes the MapiMessage object passed in.
                    mapiMessage.SenderName = mapiMessage.SentRepresentingName;
                    mapiMessage.SenderEmailAddress = mapiMessage.SentRepresentingEmailAddress;
                    mapiMessage.SenderSmtpAddress = mapiMessage.SentRepresentingSmtpAddress;
                    var mailMsg = mapiMessage.ToMailMessage(new Aspose.Email.Mapi.MailConversionOptions()
                    {
                        ConvertAsTnef = false
                    });
                    // When the plain Body holds HTML it is also set as HtmlBody, so the HTML-based
                    // output formats render it as markup.
                    if (PdfHelper.IsHtml(mailMsg.Body))
                    {
                        mailMsg.HtmlBody = mailMsg.Body;
                    }
                    // The target stream is opened once before the format switch, and every branch
                    // writes into it.
                    await using var stream = await file.OpenWriteAsync();
                    // The format is chosen from the picked file's name, lowercased without the
                    // dot: "Report.PDF" gives "pdf". Anything unmatched, including "eml" or no
                    // extension, falls through to EML.
                    var selectedExt = System.IO.Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant();

                    switch (selectedExt)
                    {
                        case "pdf":
                            {
                                // The PDF helper writes to a file path, so a temporary file with a
                                // GUID-unique name is written first and then copied into the
                                // picker's stream.
                                var tempPdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.pdf");
                                try
                                {
                                    // The PDF is produced from the MapiMessage, not the converted
                                    // MailMessage. ConfigureAwait(false) lets later code,
                                    // including the catch block, run off the UI thread.
                                    await PdfHelper.SaveAsPdfAsync(mapiMessage, tempPdf, true, true).ConfigureAwait(false);

                                    // now copy it over to the avalonia stream
                                    using (var pdfStream = new FileStream(tempPdf, FileMode.Open, FileAccess.Read, FileShare.Read))
                                    {
                                        await pdfStream.CopyToAsync(stream).ConfigureAwait(false);
                                        await stream.FlushAsync().ConfigureAwait(false);
                                    }
                                }
                                finally
                                {
                                    // Deleting the temporary PDF is best effort; a failure to
                                    // delete is ignored so that it cannot replace the outcome of
                                    // the save itself.
                                    try
                                    {
                                        // cleanup temp
                                        if (System.IO.File.Exists(tempPdf)) System.IO.File.Delete(tempPdf);
                                    }
                                    catch { }
                                }
                            }
                            break;
                        case "emlx":
                            mailMsg.Save(stream, SaveOptions.DefaultEmlx);
                            break;
                        case "msg":
                            mailMsg.Save(stream, SaveOptions.DefaultMsgUnicode);
                            break;
                        case "html":
                            {
                                // HTML output writes the header with full From/To/Cc/Bcc addresses
                                // and renders calendar events, with resources in SaveToFile mode.
                                var opts = new HtmlSaveOptions
                                {
                                    ResourceRenderingMode = ResourceRenderingMode.SaveToFile,
                                    HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.WriteHeader |
                                                        Aspose.Email.HtmlFormatOptions.WriteCompleteEmailAddress |
                                                        Aspose.Email.HtmlFormatOptions.WriteCompleteToEmailAddress |
                                                        Aspose.Email.HtmlFormatOptions.WriteCompleteCcEmailAddress |
                                                        Aspose.Email.HtmlFormatOptions.WriteCompleteBccEmailAddress |
                                                        Aspose.Email.HtmlFormatOptions.RenderCalendarEvent
                                };
                                mailMsg.Save(stream, opts);
                            }
                            break;
                        case "mhtml":
                            {
                                // MHTML output uses Outlook-style display with the full header
                                // addresses, keeps the original date and includes the attachments.
                                var opts = new MhtSaveOptions
                                {
                                    MhtFormatOptions = Aspose.Email.MhtFormatOptions.WriteHeader |
                                                              Aspose.Email.MhtFormatOptions.WriteCompleteEmailAddress |
                                                              Aspose.Email.MhtFormatOptions.WriteCompleteToEmailAddress |
                                                              Aspose.Email.MhtFormatOptions.WriteCompleteCcEmailAddress |
                                                              Aspose.Email.MhtFormatOptions.WriteCompleteBccEmailAddress |
                                                              Aspose.Email.MhtFormatOptions.DisplayAsOutlook,
                                    PreserveOriginalDate = true,
                                    SaveAttachments = true
                                };
                                mailMsg.Save(stream, opts);
                            }
                            break;
                        case "oft":
                            mailMsg.Save(stream, SaveOptions.DefaultOft);
                            break;
                        // EML is the fallback for any extension not matched above.
                        default:
                            mailMsg.Save(stream, SaveOptions.DefaultEml);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error box is marshalled to the UI thread because the PDF branch's
                // ConfigureAwait(false) can leave this handler running on a background thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    MessageBox.ShowAsync(HostWindow, $"Could not save the message: {ex.Message}", "Error"));
            }
        }
        private async void PrintMessage_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                if (App.IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message");
                    return;
                }
                // Printing is delegated to the MailViewer control's own print UI, invoked through
                // the UI dispatcher.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MailViewer.ShowPrintUI();
                });


            }
            catch (Exception)
            {
            }
        }
    }
}
