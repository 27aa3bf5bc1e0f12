/*
 * Pairs a migration's settings with the file to process; OstFileInfo is an alias for PstFileInfo.
 */
namespace RalmeRex.Models;
public class QueueItem
{
    public required BulkMigrationInfo MigrationInfo { get; set; }
    public required PstFileInfo PstFileInfo { get; set; } = null!;
    public PstFileInfo OstFileInfo { get => this.PstFileInfo; set => this.PstFileInfo = value; }
}
