/*
 * Produces a data URI holding HTML for a mail body view. It accepts a MessageInfo, a raw HTML
 * string or a MessagePreviewViewModel. For a MessageInfo, the body is first adapted to the active
 * theme variant. A script that blocks the context menu is then injected, inline cid images are
 * embedded from the message, and the result is base64-encoded. A preview model only gets image
 * embedding. A raw string is encoded as it is.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Styling;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace RalmeRex.Converters
{
    public sealed class MailBodyThemeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MessageInfo message)
            {
                var themedHtml = string.Empty;
                // Under the dark variant, DisplayBody goes through OLMHelper.ConvertToDarkTheme
                // with explicit foreground, background and border colors. The light variant uses
                // the body directly.
                if (Avalonia.Application.Current.ActualThemeVariant == ThemeVariant.Dark)
                {
                    themedHtml = OLMHelper.ConvertToDarkTheme(
                        message.DisplayBody,
                        foregroundColor: "#000000",
                        backgroundColor: "#ffffff",
                        borderColor      : "#A9A9A9"
                    );
                }
                else
                {
                    // An empty body is replaced by a blank grey page, so the view does not show an
                    // empty document.
                    themedHtml = !string.IsNullOrEmpty(message.DisplayBody) 
                        ? message.DisplayBody
                        : "<html><body style=\"background-color: #f0f0f0;\"></body></html>";
                }
                // Script injection runs on the themed HTML before the cid images are embedded.
                themedHtml = DisableContextMenu(themedHtml);
                themedHtml = PdfHelper.EmbedCidImages(themedHtml, message);
                return CreateDataUri(themedHtml);
            }

            // A plain string skips theming, script injection and image embedding altogether.
            if (value is string html)
                return CreateDataUri(html);

            if (value is MessagePreviewViewModel preview)
            {
                var previewHtml = GetHtmlForPreview(preview);
                var messageInfo = preview.SelectedMessageInfo ?? new MessageInfo
                {
                    SenderName = preview.From,
                    SenderEmail = string.Empty,
                    DisplayTo = preview.To,
                    Subject = preview.Subject,
                    EntryId = string.Empty,
                    Body = preview.BodyHtml,
                    BodyHtml = preview.BodyHtml,
                    HasAttachment = preview.HasAttachment,
                    IsRead = true,
                    DateTime = DateTime.Now,
                    Attachments = preview.Attachments ?? new List<Aspose.Email.Mapi.MapiAttachment>()
                };

                previewHtml = PdfHelper.EmbedCidImages(previewHtml, messageInfo);
                return CreateDataUri(previewHtml);
            }

            return BindingOperations.DoNothing;
        }
        private static string DisableContextMenu(string html)
        {
            // The match is case-insensitive, and Replace puts the script before every closing body
            // tag it finds.
            if (html.IndexOf("</body>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return html.Replace(
                    "</body>",
                    "<script>document.addEventListener('contextmenu',function(e){e.preventDefault();e.stopPropagation();return false;},true);</script></body>",
                    StringComparison.OrdinalIgnoreCase);
            }

            // Markup with no closing body tag gets the script appended at the very end.
            return html + "<script>document.addEventListener('contextmenu',function(e){e.preventDefault();e.stopPropagation();return false;},true);</script>";
        }

        private static string GetHtmlForPreview(MessagePreviewViewModel preview)
        {
            if (string.IsNullOrWhiteSpace(preview.BodyHtml))
                return "<html><body style=\"background-color: #f0f0f0;\"></body></html>";
            return preview.BodyHtml;
        }

        private static Uri CreateDataUri(string html)
        {
            // Blank input becomes a minimal empty document, so the URI always carries a valid
            // page.
            var decodedHtml = string.IsNullOrWhiteSpace(html)
                ? "<html><body></body></html>"
                : html;

            // The HTML is encoded as UTF-8 and then base64, so non-ASCII text and characters such
            // as '#' or '%' need no URI escaping.
            var encoded = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(decodedHtml));
            return new Uri($"data:text/html;charset=utf-8;base64,{encoded}", UriKind.Absolute);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
