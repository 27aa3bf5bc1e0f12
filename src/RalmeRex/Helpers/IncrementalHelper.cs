/*
 * Keeps the migration state of one archive and mailbox in memory and mirrors each change into
 * append-only line files, so a later instance over the same folder rebuilds the same sets by
 * replaying them. Every constructor runs Load through the folder constructor; the MigrationInfo
 * one derives the folder from a hash of prefix, archive path and mailbox, then rewrites info.json.
 * Marking and clearing change the sets and append one line under _lock, and the counters and
 * enumerators read under that same lock. A separate cache.json maps entry ids to their new mailbox
 * ids and can feed the success set.
 */
using RalmeRex.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    // The migration history of one archive into one mailbox: a folder under
    // LocalApplicationData/<app name> with info.json and three stores (success.db, skipped.db, failed.db).
    // An incremental run finds there what was already migrated; a retry finds what failed.
    public class IncrementalHelper : IDisposable
    {
        /// <summary>
        /// Parent of every history folder, under the user's local application data.
        /// </summary>
        public static string HistoryRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix OLM to Office 365 Migration Tool");

        /// <summary>
        /// The line file inside each store folder, so "success.db" is a folder, not a file.
        /// </summary>
        private const string EntriesFile = "entries.txt";
        /// <summary>
        /// Guards the four sets and every store append; _cache is written outside it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _folder;

        private readonly HashSet<string> _success = new HashSet<string>();
        private readonly HashSet<string> _skipped = new HashSet<string>();
        /// <summary>
        /// Entry id to the folder the failed message was to go to; the last failure recorded wins.
        /// </summary>
        private readonly Dictionary<string, string> _failed = new Dictionary<string, string>();
        /// <summary>
        /// Message entry id to its failed attachments, each "A:&lt;message id&gt;:&lt;attachment
        /// id&gt;" and kept without duplicates.
        /// </summary>
        private readonly Dictionary<string, List<string>> _failedAttachments = new Dictionary<string, List<string>>();
        /// <summary>
        /// Entry id to the last status given during this instance's life; it is never written to
        /// disk.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _log = new ConcurrentDictionary<string, string>();

        public MigrationInfo? MigrationInfo { get; }
        public string _logFilePath => Path.Combine(_folder, "log.json");
        public string _cacheFilePath => Path.Combine(_folder, "cache.json");
        /// <summary>
        /// Entry id to the id the item got in the mailbox, rewritten whole to cache.json on each
        /// save.
        /// </summary>
        public ConcurrentDictionary<string, string> _cache { get; } = new ConcurrentDictionary<string, string>();

        // A store of its own, for a run that names no archive.
        public IncrementalHelper() : this(Path.Combine(HistoryRoot, "Default"))
        {
        }

        // An existing history folder (the history window, retries).
        public IncrementalHelper(string dbFolderPath, bool preloadSkipped = false)
        {
            _folder = dbFolderPath;
            // info.json is read only if present, so MigrationInfo stays null for a folder without
            // one.
            var infoPath = Path.Combine(_folder, "info.json");
            if (File.Exists(infoPath))
                MigrationInfo = JsonSerializer.Deserialize<MigrationInfo>(File.ReadAllText(infoPath));
            Load();
        }

        // The history of this archive into this mailbox: the same folder on every run, so an incremental run skips what is there.
        public IncrementalHelper(MigrationInfo migrationInfo) : this(FolderFor(migrationInfo))
        {
            // The chained constructor has already run Load and may have read an older info.json;
            // the given info replaces it, and the folder is created on a first run.
            MigrationInfo = migrationInfo;
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "info.json"), JsonSerializer.Serialize(migrationInfo));
        }

        private static string FolderFor(MigrationInfo info)
        {
            // Lowercasing and the full path make a relative and an absolute spelling of one
            // archive give the same key, so reruns land in the same folder.
            var key = $"{info.Prefix}|{Path.GetFullPath(info.OstFilePath)}|{info.UserEmail}".ToLowerInvariant();
            // The first 12 hex digits (48 bits) of the SHA-256 keep apart two archives that share
            // a file name and mailbox.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12];
            var name = $"{(info.Prefix.StartsWith("P") ? "Graph" : "EWS")}_{Path.GetFileNameWithoutExtension(info.OstFilePath)}_{info.UserEmail}_{hash}";
            // Characters the platform forbids in file names become '_'.
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return Path.Combine(HistoryRoot, name);
        }

        private string StorePath(string store) => Path.Combine(_folder, store, EntriesFile);

        // Each store is a folder holding an append-only list of "entry id<TAB>value" lines; "-" as value removes the id.
        private void Load()
        {
            // Lines are replayed in file order, so a later "-" undoes earlier lines, and repeated
            // success or skipped lines collapse in the sets.
            foreach (var (key, value) in ReadStore("success.db"))
                _success.Add(key);
            foreach (var (key, value) in ReadStore("skipped.db"))
                _skipped.Add(key);
            foreach (var (key, value) in ReadStore("failed.db"))
            {
                // "A|<id>" keys hold attachment failures: "-" drops all of that message's
                // attachments and any other value adds one; for message keys the last value wins
                // and "-" removes the entry.
                if (key.StartsWith("A|"))
                {
                    var entryId = key[2..];
                    if (value == "-")
                        _failedAttachments.Remove(entryId);
                    else
                        GetAttachmentList(entryId).Add(value);
                }
                else if (value == "-")
                    _failed.Remove(key);
                else
                    _failed[key] = value;
            }
        }

        private IEnumerable<(string key, string value)> ReadStore(string store)
        {
            var path = StorePath(store);
            if (!File.Exists(path))
                yield break;

            foreach (var line in File.ReadLines(path))
            {
                // The id ends at the first tab, so a value may itself hold tabs; a line with no
                // tab, or one starting with a tab, is skipped.
                var tab = line.IndexOf('\t');
                if (tab > 0)
                    yield return (line[..tab], line[(tab + 1)..]);
            }
        }

        /// <summary>
        /// Creates the store folder on first write, and a null value is written, and later read
        /// back, as empty.
        /// </summary>
        private void Append(string store, string key, string? value)
        {
            var path = StorePath(store);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{key}\t{value ?? string.Empty}\n");
        }

        private List<string> GetAttachmentList(string entryId)
        {
            // Creates an empty list on first use; callers hold _lock or run during construction.
            if (!_failedAttachments.TryGetValue(entryId, out var list))
                _failedAttachments[entryId] = list = new List<string>();
            return list;
        }

        // Status "S" (or "ps"): migrated; "K": skipped; "F" (or "pf"): failed, with the folder it belongs to.
        public void MarkAsProcessed(string entryId, string status, string? folderInfo = null)
        {
            lock (_lock)
            {
                _log[entryId] = status;
                // The match ignores case, so "s" and "Ps" count as success; any other status
                // besides S, PS or K, not only "F", is stored as a failure.
                switch (status.ToUpperInvariant())
                {
                    case "S":
                    case "PS":
                        // Appends only for a new id, so repeated success marks add no lines; an
                        // earlier failure stays until ClearFailedMessagesAfterSuccess.
                        if (_success.Add(entryId))
                            Append("success.db", entryId, status);
                        break;
                    case "K":
                        if (_skipped.Add(entryId))
                            Append("skipped.db", entryId, status);
                        break;
                    default:
                        // Failures append every time, even for an id that already failed; Load
                        // keeps the last folder.
                        _failed[entryId] = folderInfo ?? string.Empty;
                        Append("failed.db", entryId, folderInfo ?? string.Empty);
                        break;
                }
            }
        }

        public bool HasMigrated(string entryId)
        {
            lock (_lock)
                return _success.Contains(entryId);
        }

        public bool IsMigrated(string entryId) => HasMigrated(entryId);

        public void MarkAttachmentAsFailed(string msgEntryId, string messageId, string attId)
        {
            // Holds the uploaded message id and the attachment number, e.g. "A:msg1:2".
            var value = $"A:{messageId}:{attId}";
            lock (_lock)
            {
                var list = GetAttachmentList(msgEntryId);
                // A retried attachment is not appended twice.
                if (!list.Contains(value))
                {
                    list.Add(value);
                    Append("failed.db", "A|" + msgEntryId, value);
                }
            }
        }

        public void ClearFailedMessagesAfterSuccess(string entryId)
        {
            lock (_lock)
            {
                // Only a recorded failure writes the "-" line, so clearing an unknown id leaves
                // the store unchanged.
                if (_failed.Remove(entryId))
                    Append("failed.db", entryId, "-");
            }
        }

        public void ClearFailedAttachmentsAfterSuccess(string entryId)
        {
            lock (_lock)
            {
                if (_failedAttachments.Remove(entryId))
                    Append("failed.db", "A|" + entryId, "-");
            }
        }

        // (entry id, "F:<the folder it was to go to>") of each message that failed.
        public IEnumerable<(string entryId, string folderInfo)> EnumerateFailedEntries()
        {
            // ToList copies the entries under the lock, so the caller can iterate while other
            // threads mark entries.
            lock (_lock)
                return _failed.Select(kv => (kv.Key, "F:" + kv.Value)).ToList();
        }

        // (message entry id, "A:<uploaded message id>:<attachment number>") of each attachment that failed.
        public IEnumerable<(string entryId, string value)> EnumerateFailedAttachments()
        {
            lock (_lock)
                return _failedAttachments.SelectMany(kv => kv.Value.Select(value => (kv.Key, value))).ToList();
        }

        public int GetSuccessEntryCount() { lock (_lock) return _success.Count; }
        public int GetSkippedCount() { lock (_lock) return _skipped.Count; }
        public int GetFailedEntryCount() { lock (_lock) return _failed.Count; }
        /// <summary>
        /// Counts attachments, not messages: two messages with three failed attachments each give
        /// 6.
        /// </summary>
        public int GetFailedAttachmentCount() { lock (_lock) return _failedAttachments.Sum(kv => kv.Value.Count); }

        // Status of each entry handled by this run.
        public IReadOnlyDictionary<string, string> GetLog() => new Dictionary<string, string>(_log);

        // The ids a folder's items got in the mailbox on earlier runs (saved by SaveMigratedId).
        public void LoadMigratedEntryIds(string folderName)
        {
            if (!File.Exists(_cacheFilePath))
                return;

            // Every saved pair is merged into _cache, and a saved id replaces one already held.
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_cacheFilePath));
            foreach (var kv in saved ?? new Dictionary<string, string>())
                _cache[kv.Key] = kv.Value;
        }

        public void LoadLastMigratedMessage()
        {
            lock (_lock)
            {
                // Must follow LoadMigratedEntryIds to see saved ids; it changes memory only and
                // appends nothing to success.db.
                foreach (var entryId in _cache.Keys)
                    _success.Add(entryId);
            }
        }

        public Task SaveMigratedId(string entryId, string migratedId, string date) => SaveMigratedIdAsync(entryId, migratedId, date);

        public async Task SaveMigratedIdAsync(string entryId, string migratedId, string date)
        {
            // Order: cache, then success set and success.db, then the whole cache written to
            // cache.json.
            _cache[entryId] = migratedId;
            MarkAsProcessed(entryId, "S");
            Directory.CreateDirectory(_folder);
            await File.WriteAllTextAsync(_cacheFilePath, JsonSerializer.Serialize(_cache));
        }

        /// <summary>
        /// Each read and write opens and closes its file, so no handle outlives a call.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
