using RalmeRex.Helpers;
using RalmeRex.Models;
using Xunit;

namespace RalmeRex.Tests;

public class IncrementalHelperTests
{
    private static MigrationInfo Info(string mailbox) => new()
    {
        Server = "outlook.office365.com", Prefix = "P$Root", OstFilePath = "/data/archive.olm", UserEmail = mailbox,
        Mails = true, Contacts = true, Calendar = true, Tasks = true, Notes = true, LogFilePath = "/tmp/log.txt"
    };

    [Fact]
    public void A_second_run_into_the_same_mailbox_finds_what_the_first_migrated_and_what_failed()
    {
        // A fresh address on each run, because the stores are found by mailbox: a fixed address
        // would reopen what an earlier run left and the counts would drift.
        var mailbox = $"user{Guid.NewGuid():N}@contoso.example";
        string folder;
        // The first helper is disposed before its folder is checked and before a second helper
        // opens the same stores.
        using (var first = new IncrementalHelper(Info(mailbox)))
        {
            first.MarkAsProcessed("m1", "S");
            first.MarkAsProcessed("m2", "K");
            first.MarkAsProcessed("m3", "F", "Inbox\\Sub");
            first.MarkAttachmentAsFailed("m1", "graph-id-1", "0");
            folder = Path.GetDirectoryName(first._cacheFilePath)!;
        }

        Assert.True(File.Exists(Path.Combine(folder, "info.json")));
        foreach (var store in new[] { "success.db", "skipped.db", "failed.db" })
            Assert.True(Directory.Exists(Path.Combine(folder, store)));

        using var again = new IncrementalHelper(Info(mailbox));
        Assert.True(again.HasMigrated("m1"));
        Assert.False(again.HasMigrated("m3"));
        // A failed message reads back as "F:" plus the folder it came from, so m3 in "Inbox\Sub"
        // gives "F:Inbox\Sub".
        Assert.Equal(new[] { ("m3", "F:Inbox\\Sub") }, again.EnumerateFailedEntries());
        // A failed attachment reads back as "A:<id>:<index>", so id graph-id-1 at index "0" gives
        // "A:graph-id-1:0".
        Assert.Equal(new[] { ("m1", "A:graph-id-1:0") }, again.EnumerateFailedAttachments());

        using var other = new IncrementalHelper(Info("someone.else@contoso.example"));
        Assert.False(other.HasMigrated("m1"));
    }

    [Fact]
    public void A_retried_success_clears_the_failure_and_the_history_reads_the_counts()
    {
        var mailbox = $"user{Guid.NewGuid():N}@contoso.example";
        string folder;
        using (var run = new IncrementalHelper(Info(mailbox)))
        {
            run.MarkAsProcessed("a", "S");
            run.MarkAsProcessed("b", "F", "Inbox");
            run.MarkAsProcessed("c", "F", "Inbox");
            run.MarkAttachmentAsFailed("a", "id-a", "1");
            run.MarkAttachmentAsFailed("a", "id-a", "2");
            // b fails once and then succeeds; clearing its failure leaves only c failed.
            run.MarkAsProcessed("b", "S");
            run.ClearFailedMessagesAfterSuccess("b");
            folder = Path.GetDirectoryName(run._cacheFilePath)!;
        }

        // Opened by folder, with no MigrationInfo, so the mailbox must come back from info.json.
        using var history = new IncrementalHelper(folder, preloadSkipped: true);
        Assert.Equal(mailbox, history.MigrationInfo!.UserEmail);
        // Worked counts: success a and b (2), skipped none (0), failed c (1), two attachment
        // failures for a (2).
        Assert.Equal((2, 0, 1, 2), (history.GetSuccessEntryCount(), history.GetSkippedCount(), history.GetFailedEntryCount(), history.GetFailedAttachmentCount()));

        history.ClearFailedAttachmentsAfterSuccess("a");
        // A new helper over the same folder shows that the clearing reached the store.
        Assert.Equal(0, new IncrementalHelper(folder).GetFailedAttachmentCount());
    }
}
