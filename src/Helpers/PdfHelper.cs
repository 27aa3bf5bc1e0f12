using Aspose.Email;
using Aspose.Email.Mapi;
using AngleSharp.Html.Parser;
using RalmeRex.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;


namespace RalmeRex.Helpers
{
    /// <summary>
    /// Provides comprehensive HTML to PDF rendering capabilities using Playwright, optimized for both MailMessage and MapiMessage sources with support for embedded images, custom styling, and flexible output options.
    /// Includes methods for HTML sanitization, RTF conversion, and attachment handling.
    /// </summary>
    public static class PdfHelper
    {
        private static readonly HtmlSaveOptions HtmlSaveOptions = new()
        {
            ResourceRenderingMode = ResourceRenderingMode.DoNotRender,
            HtmlFormatOptions = HtmlFormatOptions.WriteHeader
                                | HtmlFormatOptions.WriteCompleteEmailAddress
                                | HtmlFormatOptions.WriteCompleteToEmailAddress
                                | HtmlFormatOptions.WriteCompleteCcEmailAddress
                                | HtmlFormatOptions.WriteCompleteBccEmailAddress
                                | HtmlFormatOptions.RenderCalendarEvent

        };
        private static bool TimingEnabled =>
    string.Equals(Environment.GetEnvironmentVariable("MD_PDF_TIMING"), "1", StringComparison.OrdinalIgnoreCase) ||
    string.Equals(Environment.GetEnvironmentVariable("MD_PDF_TIMING"), "true", StringComparison.OrdinalIgnoreCase);
        #region PDF Conversion Methods

        private static PlaywrightPdfService GetPlaywrightPdfService()
        {
            return App.ServiceProvider?.GetRequiredService<PlaywrightPdfService>()
                ?? throw new InvalidOperationException("PlaywrightPdfService is not initialized.");
        }

        /// <summary>
        /// Renders an HTML string directly to a PDF file on disk using the active Playwright single-page renderer.
        /// </summary>
        /// <param name="html">The complete HTML document or fragment to render.</param>
        /// <param name="outputPdfPath">Destination PDF path.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        public static async Task RenderHtmlToPdfAsync(string html, string outputPdfPath, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(outputPdfPath))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(outputPdfPath));
            }

            cancellationToken.ThrowIfCancellationRequested();

            byte[] pdfBytes = await GetPlaywrightPdfService().RenderHtmlToPdfAsync(html, cancellationToken).ConfigureAwait(false);
            await File.WriteAllBytesAsync(outputPdfPath, pdfBytes, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns whether the current packaged Playwright/PDF runtime is initialized and can service HTML-to-PDF rendering.
        /// </summary>
        public static bool IsPlaywrightPdfRenderingAvailable(out string resolvedPath)
        {
            try
            {
                resolvedPath = string.Empty;
                return App.ServiceProvider?.GetService<PlaywrightPdfService>() is not null;
            }
            catch
            {
                resolvedPath = string.Empty;
                return false;
            }
        }
        /// <summary>
        /// Saves the message as a PDF file asynchronously, embedding cid: images as inline data URIs.
        /// </summary>
        /// <param name="message">The MailMessage to convert to PDF.</param>
        /// <param name="outputPdfPath">Output PDF file path.</param>
        /// <param name="renderCidImages">Render inline cid: images. Default: true.</param>
        /// <param name="renderExternalImages">Render external images. Default: false.</param>
        public static Task SaveAsPdfAsync(MailMessage message, string outputPdfPath, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(message, outputPdfPath, null, outputPdfPath, renderCidImages, renderExternalImages);

        /// <summary>
        /// Saves the message as a PDF stream asynchronously, embedding cid: images as inline data URIs.
        /// </summary>
        public static Task SaveAsPdfAsync(MailMessage message, Stream outputStream, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(message, null, outputStream, null, renderCidImages, renderExternalImages, CancellationToken.None);
        /// <summary>
        /// Saves the message as a PDF file asynchronously, embedding cid: images as inline data URIs.
        /// </summary>
        /// <param name="mapiMessage">The Mapi Message to convert to PDF.</param>
        /// <param name="outputPdfPath">Output PDF file path.</param>
        /// <param name="renderCidImages">Render inline cid: images. Default: true.</param>
        /// <param name="renderExternalImages">Render external images. Default: false.</param>
        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, string outputPdfPath, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(ToMailMessage(mapiMessage), outputPdfPath, null, outputPdfPath, renderCidImages, renderExternalImages);

        /// <summary>
        /// Saves the message as a PDF stream asynchronously, embedding cid: images as inline data URIs.
        /// </summary>
        /// <param name="mapiMessage">The Mapi Message source.</param>
        /// <param name="outputStream">The Mapi Message output stream.</param>
        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, Stream outputStream, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(ToMailMessage(mapiMessage), null, outputStream, null, renderCidImages, renderExternalImages, CancellationToken.None);

        /// <summary>
        /// Asynchronously saves a MailMessage as a PDF file, embedding inline cid: images.
        /// </summary>
        /// <param name="message">The MailMessage to convert.</param>
        /// <param name="outputPdfPath">Target PDF file path.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="renderCidImages">Render inline cid: images. Default: true.</param>
        /// <param name="renderExternalImages">Render external images. Default: false.</param>
        public static Task SaveAsPdfAsync(MailMessage message, string outputPdfPath, CancellationToken cancellationToken, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(message, outputPdfPath, null, outputPdfPath, renderCidImages, renderExternalImages, cancellationToken);

        /// <summary>
        /// Asynchronously saves a MailMessage as a PDF stream, embedding inline cid: images.
        /// </summary>
        /// <param name="message">The MailMessage to convert.</param>
        /// <param name="outputStream">The output stream.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="renderCidImages">Render inline cid: images. Default: true.</param>
        /// <param name="renderExternalImages">Render external images. Default: false.</param>
        public static Task SaveAsPdfAsync(MailMessage message, Stream outputStream, CancellationToken cancellationToken, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(message, null, outputStream, null, renderCidImages, renderExternalImages, cancellationToken);

        /// <summary>
        /// Asynchronously saves a MailMessage as a PDF stream with a custom output label, embedding inline cid: images.
        /// </summary>
        public static Task SaveAsPdfAsync(MailMessage message, Stream outputStream, string outputLabel, CancellationToken cancellationToken, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(message, null, outputStream, outputLabel, renderCidImages, renderExternalImages, cancellationToken);

        /// <summary>
        /// Asynchronously saves a MapiMessage as a PDF file, embedding inline cid: images.
        /// </summary>
        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, string outputPdfPath, CancellationToken cancellationToken, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(ToMailMessage(mapiMessage), outputPdfPath, null, outputPdfPath, renderCidImages, renderExternalImages, cancellationToken);

        /// <summary>
        /// Asynchronously saves a MapiMessage as a PDF stream, embedding inline cid: images.
        /// </summary>
        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, Stream outputStream, CancellationToken cancellationToken, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(ToMailMessage(mapiMessage), null, outputStream, null, renderCidImages, renderExternalImages, cancellationToken);

        /// <summary>
        /// Asynchronously saves a MapiMessage as a PDF stream with a custom output label, embedding inline cid: images.
        /// </summary>
        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, Stream outputStream, string outputLabel, CancellationToken cancellationToken, bool renderCidImages = true, bool renderExternalImages = false)
            => SaveAsPdfInternalAsync(mapiMessage, null, outputStream, outputLabel, renderCidImages, renderExternalImages, cancellationToken);

        /// <summary>
        /// Converts MapiMessage to MailMessage.
        /// </summary>
        private static MailMessage ToMailMessage(MapiMessage mapiMessage)
        {
            MailMessage fetchMessage = mapiMessage.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = false });
            if (IsHtml(fetchMessage.Body))
            {
                fetchMessage.HtmlBody = fetchMessage.Body;
            }
            return fetchMessage;
        }

        /// <summary>
        /// Core implementation: Saves MailMessage to PDF.
        /// </summary>
        private static async Task SaveAsPdfInternalAsync(
            MailMessage message,
            string? outputPath,
            Stream? outputStream,
            string? outputLabel,
            bool renderCidImages,
            bool renderExternalImages,
            CancellationToken cancellationToken = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (string.IsNullOrWhiteSpace(outputPath) && outputStream == null)
            {
                throw new ArgumentException("Either outputPath or outputStream must be provided.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            Stopwatch? sw = TimingEnabled ? Stopwatch.StartNew() : null;

            string html = await BuildHtmlAsync(message, renderCidImages).ConfigureAwait(false);

            byte[] pdfBytes = await GetPlaywrightPdfService().RenderHtmlToPdfAsync(html, cancellationToken).ConfigureAwait(false);

            if (outputStream != null)
            {
                await outputStream.WriteAsync(pdfBytes, cancellationToken).ConfigureAwait(false);
                await outputStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await File.WriteAllBytesAsync(outputPath!, pdfBytes, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Core implementation: Saves MapiMessage to PDF.
        /// </summary>
        private static async Task SaveAsPdfInternalAsync(
            MapiMessage message, string? outputPath, Stream? outputStream,
            string? outputLabel, bool renderCidImages, bool renderExternalImages,
            CancellationToken cancellationToken = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (string.IsNullOrWhiteSpace(outputPath) && outputStream == null)
            {
                throw new ArgumentException("Either outputPath or outputStream must be provided.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            Stopwatch? sw = TimingEnabled ? Stopwatch.StartNew() : null;

            string html = await BuildHtmlAsync(message, renderCidImages).ConfigureAwait(false);

            byte[] pdfBytes = await GetPlaywrightPdfService().RenderHtmlToPdfAsync(html, cancellationToken).ConfigureAwait(false);

            if (outputStream != null)
            {
                await outputStream.WriteAsync(pdfBytes, cancellationToken).ConfigureAwait(false);
                await outputStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await File.WriteAllBytesAsync(outputPath!, pdfBytes, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds HTML with the header of a MapiMessage.
        /// </summary>
        private static Task<string> BuildHtmlAsync(
    MapiMessage message,
    bool renderCidImages)
        {
            Stopwatch? sw = TimingEnabled ? Stopwatch.StartNew() : null;

            using var savedMessage = new MemoryStream();
            message.Save(savedMessage, HtmlSaveOptions);
            sw?.Restart();
            var html = Encoding.UTF8.GetString(savedMessage.ToArray());
            var embedded = renderCidImages ? EmbedCidImages(html, message) : html;
            var result = WrapHtml(embedded);
            return Task.FromResult(result);
        }

        private static Task<string> BuildHtmlAsync(
    MailMessage message,
    bool renderCidImages = true)
        {
            Stopwatch? sw = TimingEnabled ? Stopwatch.StartNew() : null;

            if (string.IsNullOrWhiteSpace(message.HtmlBody) && !string.IsNullOrWhiteSpace(message.Body))
            {
                string trimmedBody = message.Body.TrimStart();
                if (trimmedBody.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
                    trimmedBody.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    message.HtmlBody = message.Body;
                }
            }

            using MemoryStream savedMessage = new();
            message.Save(savedMessage, HtmlSaveOptions);
            sw?.Restart();

            string html = Encoding.UTF8.GetString(savedMessage.ToArray());
            html = renderCidImages ? EmbedCidImages(html, MapiMessage.FromMailMessage(message)) : html;
            string result = WrapHtml(html);
            return Task.FromResult(result);
        }

        public static string EmbedCidImages(string html, MapiMessage message)
        {
            if (string.IsNullOrWhiteSpace(html) || message.Attachments.Count == 0)
            {
                return html;
            }

            // Build content-id => attachment view once.
            var cidAttachments =
                message.Attachments
                    .Select(a => new { Attachment = a, ContentId = GetContentId(a) })
                    .Where(x => !string.IsNullOrWhiteSpace(x.ContentId))
                    .GroupBy(x => x.ContentId!.Trim('<', '>'), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            if (cidAttachments.Count == 0)
            {
                return html;
            }

            // Replace src="cid:..." (or cid:<...>) with data URI (base64) for the renderer.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"src\s*=\s*[\""']cid:(?<cid>[^\""'>]+)[\""']",
                match =>
                {
                    string cidRaw = match.Groups["cid"].Value.Trim('<', '>');

                    if (!cidAttachments.TryGetValue(cidRaw, out var hit))
                    {
                        return match.Value; // leave unchanged
                    }

                    using MemoryStream attMs = new();
                    hit.Attachment.Save(attMs);
                    var mime = GuessMimeType(hit.Attachment.FileName);
                    var b64 = Convert.ToBase64String(attMs.ToArray());

                    return $"src=\"data:{mime};base64,{b64}\"";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

            // Fallback for images with an empty src and a cid: alt.
            html = ReplaceBlankSrcWithCidAlt(html, cidAttachments);

            return html;

        }

        public static string EmbedCidImages(string html, Models.MessageInfo message)
        {
            if (string.IsNullOrWhiteSpace(html) || message.Attachments.Count == 0)
            {
                return html;
            }

            // Build content-id => attachment view once.
            var cidAttachments =
            message.Attachments
                .Select(a => new { Attachment = a, ContentId = GetContentId(a) })
                .Where(x => !string.IsNullOrWhiteSpace(x.ContentId))
                .GroupBy(x => x.ContentId!.Trim('<', '>'), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            if (cidAttachments.Count == 0)
            {
                return html;
            }

            // Replace src="cid:..." (or cid:<...>) with data URI (base64) for the renderer.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"src\s*=\s*[\""']cid:(?<cid>[^\""'>]+)[\""']",
                match =>
                {
                    string cidRaw = match.Groups["cid"].Value.Trim('<', '>');

                    if (!cidAttachments.TryGetValue(cidRaw, out var hit))
                    {
                        return match.Value; // leave unchanged
                    }

                    using MemoryStream attMs = new();
                    hit.Attachment.Save(attMs);
                    var mime = GuessMimeType(hit.Attachment.FileName);
                    var b64 = Convert.ToBase64String(attMs.ToArray());

                    return $"src=\"data:{mime};base64,{b64}\"";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

            // Fallback for images with an empty src and a cid: alt.
            html = ReplaceBlankSrcWithCidAlt(html, cidAttachments);

            return html;
        }

        /// <summary>
        /// Handles the export-PDF pattern: keep src empty, but use alt="cid:..." to map to an inline attachment.
        /// Example: &lt;img src="" alt="cid:img001.jpg@01D1F766.1859FEA0"&gt;
        /// </summary>
        private static string ReplaceBlankSrcWithCidAlt<TItem>(
            string html,
            IDictionary<string, TItem> cidAttachments)
            where TItem : class
        {
            if (string.IsNullOrEmpty(html) || cidAttachments.Count == 0)
            {
                return html;
            }

            return System.Text.RegularExpressions.Regex.Replace(
                html,
                @"<img\b[^>]*?>",
                match =>
                {
                    var tag = match.Value;

                    // Only handle empty src (src="" / src='' / missing src)
                    var emptySrc = System.Text.RegularExpressions.Regex.Match(
                        tag,
                        @"\ssrc\s*=\s*[""']([^""']*)[""']",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    var isEmptySrc =
                        emptySrc.Success && string.IsNullOrWhiteSpace(emptySrc.Groups[1].Value)
                        || !emptySrc.Success;

                    if (!isEmptySrc)
                        return tag;

                    // Parse alt="cid:..."
                    var altMatch = System.Text.RegularExpressions.Regex.Match(
                        tag,
                        @"\salt\s*=\s*[""'](?<alt>.*?)[""']",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    if (!altMatch.Success)
                        return tag;

                    var altValue = altMatch.Groups["alt"].Value;
                    if (string.IsNullOrWhiteSpace(altValue))
                        return tag;

                    var cidMatch = System.Text.RegularExpressions.Regex.Match(
                        altValue,
                        @"^\s*cid:(?<cid>[^""'>\s]+)\s*$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    if (!cidMatch.Success)
                        return tag;

                    var cid = cidMatch.Groups["cid"].Value.Trim('<', '>');

                    if (!cidAttachments.TryGetValue(cid, out var item) || item is null)
                        return tag;

                    // The CID map item carries an Attachment property - extract from generic item
                    var dataUri = TryBuildDataUriFromItem(item);
                    if (string.IsNullOrEmpty(dataUri))
                        return tag;

                    // Inject src (positioned where existing src was, or just after <img)
                    if (emptySrc.Success)
                    {
                        // Put the new src where the empty one was
                        var injectedTag =
                            tag.Substring(0, emptySrc.Index)
                            + $" src=\"{dataUri}\""
                            + tag.Substring(emptySrc.Index + emptySrc.Length);
                        return injectedTag;
                    }
                    else
                    {
                        // No src at all - add right after <img
                        return System.Text.RegularExpressions.Regex.Replace(
                            tag,
                            @"<img\b",
                            $"<img src=\"{dataUri}\"",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        private static string? TryBuildDataUriFromItem(object item)
        {
            // EmbedCidImages builds a view with an Attachment property.
            // We'll read the Attachment property via reflection to avoid tight coupling.
            try
            {
                var attProp = item.GetType().GetProperty("Attachment");
                var attachment = attProp?.GetValue(item);

                if (attachment is null)
                    return null;

                // Most likely MapiAttachment
                if (attachment is MapiAttachment mapiAtt)
                {
                    using var ms = new MemoryStream();
                    mapiAtt.Save(ms);
                    var mime = GuessMimeType(mapiAtt.FileName);
                    var b64 = Convert.ToBase64String(ms.ToArray());
                    return $"data:{mime};base64,{b64}";
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static string? GetContentId(MapiAttachment attachment)
        {
            try
            {
                return
                    attachment.GetPropertyString(0x3712001F) ?? // PR_ATTACH_CONTENT_ID (Unicode)
                    attachment.GetPropertyString(0x3712001E);   // PR_ATTACH_CONTENT_ID (ANSI)
            }
            catch
            {
                return null;
            }
        }

        private static string GuessMimeType(string fileName)
        {
            string ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                _ => "image/png"
            };
        }

        /// <summary>
        /// Wraps HTML body content in a minimal document envelope.
        /// </summary>
        /// <param name="bodyHtml">The HTML body content to wrap.</param>
        /// <returns>A minimal HTML document string.</returns>
        /// <remarks>
        /// This method encapsulates simple HTML content in a standard document structure with minimal styling.
        /// It provides the essential DOCTYPE, HTML, head, and body tags needed for proper HTML rendering.
        /// Includes UTF-8 meta tag and basic body styling for consistent rendering across different browsers.
        /// </remarks>
        static string WrapHtml(string bodyHtml)
        {
            if (string.IsNullOrWhiteSpace(bodyHtml))
                return string.Empty;

            string html = StripBomAndLeadingWhitespace(bodyHtml);
            string css = GetInjectedCss();

            if (LooksLikeFullHtmlDocument(html))
            {
                return InjectCssIntoHead(html, css);
            }

            return
$@"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8'>
                        <style>{css}</style>
                    </head>
                    <body>
                        {html}
                    </body>
            </html>";
        }

        /// <summary>
        /// CSS specifically for body read html.
        /// </summary>
        static string GetInjectedCss()
        {
            return
                @"
                            body {
                                font-family: Arial, Helvetica, sans-serif;
                                font-size: 12px;
                                margin: 0;
                                padding: 16px;
                                color: #000;
                            }

                            /* Header block spacing (From/Sent/To/Subject) */
                            .headerLine {
                                display: block;
                                padding: 5px;
                                margin: 0;
                            }

                            img {
                                max-width: 100%;
                                height: auto;
                            }

                            /* Aspose WriteHeader often emits spans with these classes */
                            .headerLineTitle {
                                display: inline-block;
                                width: 1.5in;
                                white-space: nowrap;
                                margin: 0;
                                padding: 5px 20px;
                                font-weight: bold;
                            }

                            .headerLineText {
                                display: inline;
                                margin: 0;
                                padding: 0;
                            }

                            /* Some Aspose templates use a table for headers */
                            table.header {
                                border-collapse: collapse;
                                margin-bottom: 10px;
                            }

                            table.header td {
                                padding: 2px 6px;
                                vertical-align: top;
                            }

                            table.header td:first-child {
                                padding-right: 12px;
                                white-space: nowrap;
                                font-weight: bold;
                            }

                            @page {
                                margin: 5mm;
                            }
            ";
        }

        /// <summary>
        /// Returns true if the HTML already contains a document wrapper.
        /// </summary>
        static bool LooksLikeFullHtmlDocument(string html)
        {
            // Simple heuristic is usually enough
            return html.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                   || html.IndexOf("<!doctype", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Injects style tag into existing head or creates one if missing.
        /// </summary>
        static string InjectCssIntoHead(string html, string css)
        {
            int headCloseIdx = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            if (headCloseIdx >= 0)
            {
                return html.Insert(headCloseIdx, "<style>" + css + "</style>");
            }

            int htmlOpenCloseIdx = html.IndexOf('>');
            if (htmlOpenCloseIdx >= 0)
            {
                return html.Insert(htmlOpenCloseIdx + 1,
                    "<head><meta charset='utf-8'><style>" + css + "</style></head>");
            }

            // If not HTML-ish, we don't touch it
            return html;
        }

        /// <summary>
        /// Removes UTF-8 BOM if present and trims leading whitespace.
        /// </summary>
        static string StripBomAndLeadingWhitespace(string html)
        {
            // BOM causes Playwright "cannot process empty response" in some CDP paths
            html = html.TrimStart('\uFEFF');
            return html.TrimStart();
        }

        #endregion

        #region HTML Build for Rendering

        /// <summary>
        /// Asynchronously builds the rendered HTML document for a MailMessage.
        /// </summary>
        /// <param name="message">The MailMessage to render.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Complete HTML document ready for PDF conversion.</returns>
        public static async Task<string> BuildHtmlForRenderingAsync(MailMessage message, CancellationToken cancellationToken = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            cancellationToken.ThrowIfCancellationRequested();

            return await BuildHtmlAsync(message).ConfigureAwait(false);
        }

        #endregion

        #region Text Extraction Methods

        /// <summary>
        /// Asynchronously extracts visible, decoded text from an HTML string.
        /// </summary>
        /// <param name="htmlString">The HTML content to sanitize.</param>
        /// <returns>Sanitized text string.</returns>
        public static async Task<string> ExtractTextWithAngleSharpAsync(string htmlString)
        {
            // Return early if input is null, empty, or whitespace
            if (string.IsNullOrWhiteSpace(htmlString))
            {
                return string.Empty;
            }

            AngleSharp.Html.Parser.HtmlParser parser = new();
            AngleSharp.Html.Dom.IHtmlDocument? document = parser.ParseDocument(htmlString);

            // Remove unnecessary tags and hidden content
            foreach (AngleSharp.Dom.IElement? element in document.QuerySelectorAll("style, script, img, iframe, meta, [style*='display: none']"))
            {
                element.Remove();
            }

            // Replace <br> with newline
            foreach (AngleSharp.Dom.IElement? br in document.QuerySelectorAll("br"))
            {
                AngleSharp.Dom.IText? textNode = document.CreateTextNode(Environment.NewLine);
                br.Parent?.ReplaceChild(textNode, br);
            }

            foreach (AngleSharp.Dom.IElement? p in document.QuerySelectorAll("p"))
            {
                p.AppendChild(document.CreateTextNode(Environment.NewLine));
            }

            string? bodyText = document.Body?.TextContent ?? string.Empty;
            return WebUtility.HtmlDecode(bodyText.Trim());
        }

        /// <summary>
        /// Synchronously extracts visible, decoded text from an HTML string.
        /// </summary>
        /// <param name="htmlString">The HTML content to sanitize.</param>
        /// <returns>Sanitized text string.</returns>
        public static string ExtractTextWithAngleSharp(string htmlString)
        {
            // Return early if input is null, empty, or whitespace
            if (string.IsNullOrWhiteSpace(htmlString))
            {
                return string.Empty;
            }

            AngleSharp.Html.Parser.HtmlParser parser = new();
            AngleSharp.Html.Dom.IHtmlDocument? document = parser.ParseDocument(htmlString);

            // Remove unnecessary tags and hidden content
            foreach (AngleSharp.Dom.IElement? element in document.QuerySelectorAll("style, script, img, iframe, meta, [style*='display: none']"))
            {
                element.Remove();
            }

            // Replace <br> with newline
            foreach (AngleSharp.Dom.IElement? br in document.QuerySelectorAll("br"))
            {
                AngleSharp.Dom.IText? textNode = document.CreateTextNode(Environment.NewLine);
                br.Parent?.ReplaceChild(textNode, br);
            }

            foreach (AngleSharp.Dom.IElement? p in document.QuerySelectorAll("p"))
            {
                p.AppendChild(document.CreateTextNode(Environment.NewLine));
            }

            string? bodyText = document.Body?.TextContent ?? string.Empty;
            return WebUtility.HtmlDecode(bodyText.Trim());
        }

        #endregion

        #region RTF Methods

        /// <summary>
        /// Converts a string to an RTF (Rich Text Format) string.
        /// </summary>
        /// <param name="plainText">The input text to convert.</param>
        /// <returns>An RTF formatted string.</returns>
        public static string ConvertTextToRtf(string plainText)
        {
            // Return empty RTF if input is null or empty
            if (string.IsNullOrEmpty(plainText))
            {
                return @"{\rtf1\ansi\deff0}";
            }

            // If it already looks like RTF, just return it
            if (plainText.TrimStart().StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
            {
                return plainText;
            }

            // If HTML, sanitize first
            if (IsHtml(plainText))
            {
                plainText = ExtractTextWithAngleSharp(plainText);
            }

            StringBuilder sb = new((int)(plainText.Length * 1.2) + 128);

            // RTF header: ANSI, Arial font, font table
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033");
            sb.Append(@"{\fonttbl{\f0\fswiss\fcharset0 Arial;}}");
            sb.Append(@"\viewkind4\uc1\pard\f0\fs20 ");

            // Escape text content
            string normalized = plainText;
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                switch (c)
                {
                    case '\r':
                        continue; // drop CR if anything sneaks in
                    case '\\':
                        sb.Append(@"\\");
                        break;
                    case '{':
                        sb.Append(@"\{");
                        break;
                    case '}':
                        sb.Append(@"\}");
                        break;
                    case '\n':
                        sb.Append(@"\par ");
                        break;
                    default:
                        if (c > 127)
                        {
                            // Unicode escape: \uN? (N = 16-bit signed)
                            sb.Append($@"\u{(short)c}?");
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            sb.Append('}'); // end of RTF document
            return sb.ToString();
        }

        /// <summary>
        /// Converts an HTML string to an RTF (Rich Text Format) string.
        /// </summary>
        /// <param name="htmlString">The HTML content string to sanitize and convert.</param>
        /// <returns>An RTF formatted string.</returns>
        /// <exception cref="ArgumentNullException">Thrown when htmlString is null or empty.</exception>
        public static string ConvertHtmlToRtf(string htmlString)
        {
            if (string.IsNullOrWhiteSpace(htmlString))
            {
                throw new ArgumentNullException(nameof(htmlString));
            }

            string cleanText = ExtractTextWithAngleSharp(htmlString);
            return ConvertTextToRtf(cleanText);
        }

        #endregion

        #region Validation Methods

        /// <summary>
        /// Determines whether the specified text contains standard HTML structure with one or more top-level element.
        /// </summary>
        /// <param name="text">The text content to validate for HTML structure.</param>
        /// <returns><c>true</c> if valid parsable HTML structure with at least one top-level element exists; otherwise, <c>false</c>.</returns>
        public static bool IsHtml(string text)
        {
            // Quick rejection: empty or obviously not HTML
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Quick pre-check: must contain basic angle brackets
            if (!text.Contains('<') || !text.Contains('>'))
            {
                return false;
            }

            AngleSharp.Html.Parser.HtmlParser parser = new();
            AngleSharp.Html.Dom.IHtmlDocument? document = parser.ParseDocument(text);

            // Valid HTML should have at least one top-level element and not consist mostly of URLs or plain text
            return document.Body != null && document.Body.Children.Any() &&
                document.Body.Children.Any(node => !node.LocalName.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
