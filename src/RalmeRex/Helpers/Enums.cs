/*
 * Declares value-only enumerations: export formats in one namespace, and dialog results, mailbox
 * kinds and processing states in a nested namespace, with no behavior attached.
 */
namespace RalmeRex.Helpers
{
    public enum ExportOptions
    {
        PST,
        MSG,
        EML,
        EMLX,
        HTML,
        MHTML,
        SingleMBOX,
        SeparateMBOX
    }
}

namespace RalmeRex.Helpers.Enums
{
    public enum DialogResult
    {
        None,
        Ok,
        Cancel,
        Error
    }

    public enum MailboxType
    {
        Primary,
        Archive,
        Group
    }

    public enum Status
    {
        Processing,
        Completed,
        Failed,
        Canceled,
        Stoped
    }
}
