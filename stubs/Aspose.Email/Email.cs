// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
using Aspose.Email.Mapi;

namespace Aspose.Email
{
    /// <summary>Accepts a licence stream and does nothing else: there is no key and no check.</summary>
    public class License
    {
        public void SetLicense(Stream stream)
        {
        }
    }

    /// <summary>Which file format a save writes.</summary>
    public abstract class SaveOptions
    {
        internal abstract SaveFormat Format { get; }

        public static SaveOptions DefaultEml => new FormatSaveOptions(SaveFormat.Eml);
        public static SaveOptions DefaultEmlx => new FormatSaveOptions(SaveFormat.Emlx);
        public static SaveOptions DefaultMsgUnicode => new FormatSaveOptions(SaveFormat.Msg);
        public static SaveOptions DefaultOft => new FormatSaveOptions(SaveFormat.Oft);
    }

    internal enum SaveFormat { Eml, Emlx, Msg, Oft, Html, Mht }

    internal sealed class FormatSaveOptions : SaveOptions
    {
        private readonly SaveFormat format;
        internal FormatSaveOptions(SaveFormat format) => this.format = format;
        internal override SaveFormat Format => format;
    }

    public class HtmlSaveOptions : SaveOptions
    {
        internal override SaveFormat Format => SaveFormat.Html;
        public ResourceRenderingMode ResourceRenderingMode { get; set; } = ResourceRenderingMode.SaveToFile;
        public HtmlFormatOptions HtmlFormatOptions { get; set; } = HtmlFormatOptions.None;
    }

    public class MhtSaveOptions : SaveOptions
    {
        internal override SaveFormat Format => SaveFormat.Mht;
        public MhtFormatOptions MhtFormatOptions { get; set; } = MhtFormatOptions.None;
        public bool PreserveOriginalDate { get; set; } = true;
        public bool SaveAttachments { get; set; } = true;
    }

    [Flags]
    public enum HtmlFormatOptions
    {
        None = 0,
        WriteHeader = 1,
        WriteCompleteEmailAddress = 2,
        WriteCompleteToEmailAddress = 4,
        WriteCompleteCcEmailAddress = 8,
        WriteCompleteBccEmailAddress = 16,
        RenderCalendarEvent = 32,
    }

    [Flags]
    public enum MhtFormatOptions
    {
        None = 0,
        WriteHeader = 1,
        WriteCompleteEmailAddress = 2,
        WriteCompleteToEmailAddress = 4,
        WriteCompleteCcEmailAddress = 8,
        WriteCompleteBccEmailAddress = 16,
        DisplayAsOutlook = 32,
    }

    /// <summary>What happens to inline images in HTML output: embedded as data URIs, or left as cid: links.</summary>
    public enum ResourceRenderingMode
    {
        SaveToFile = 0,
        DoNotRender = 1,
    }

    /// <summary>A message in its internet form, made from a <see cref="MapiMessage"/>.</summary>
    public class MailMessage
    {
        internal MapiMessage Source { get; }

        internal MailMessage(MapiMessage source)
        {
            Source = source;
            Subject = source.Subject;
            Body = source.Body ?? string.Empty;
            HtmlBody = source.BodyHtml ?? string.Empty;
        }

        internal string Subject { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }

        public void Save(Stream stream, SaveOptions options) => MapiMessage.FromMailMessage(this).Save(stream, options);
    }
}

namespace Aspose.Email.Mime
{
    // Imported by a caller, nothing used from it.
    internal static class MimeNamespace { }
}

namespace Aspose.Email.PersonalInfo
{
    // Imported by a caller, nothing used from it.
    internal static class PersonalInfoNamespace { }
}

namespace Aspose.Email.Calendar.Recurrences
{
    public enum DayPosition
    {
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4,
        Fifth = 5,
        Last = 6,
    }
}

namespace Aspose.Email.Storage.Pst
{
    /// <summary>Named only by a method nobody calls. PST files are not read here: no instance can be made.</summary>
    public class PersonalStorage : IDisposable
    {
        private PersonalStorage() { }
        public MapiMessage ExtractMessage(string entryId) => throw new NotSupportedException("PST files are not read by this stand-in.");
        public FolderInfo? GetParentFolder(string entryId) => throw new NotSupportedException("PST files are not read by this stand-in.");
        public void Dispose() { }
    }

    public class FolderInfo
    {
        private FolderInfo() { }
        public string DisplayName => string.Empty;
    }
}
