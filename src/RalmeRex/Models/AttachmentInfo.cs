/*
 * Copies a MAPI attachment's file name, item id and extension into a plain model, using the
 * attachment's file name for both the display name and the file name.
 */
using Aspose.Email.Mapi;

namespace RalmeRex.Models;

public class AttachmentInfo
{
    public required string DisplayName { get; set; }
    public required string FileName { get; set; }
    public required string ItemId { get; set; }
    public required string Extension { get; set; }

    public static AttachmentInfo FromMapiAttachment(MapiAttachment mapiAttachment)
    {
        return new AttachmentInfo
        {
            DisplayName = mapiAttachment.FileName,
            FileName = mapiAttachment.FileName,
            ItemId = mapiAttachment.ItemId,
            Extension = mapiAttachment.Extension
        };
    }
}
