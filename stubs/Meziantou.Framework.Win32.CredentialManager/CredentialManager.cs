// Stand-in for Meziantou.Framework.Win32.CredentialManager: the real one wraps the Windows Credential
// Manager (CredRead/CredWrite/CredDelete) and works on Windows only. This one keeps the credentials
// of the current user in one JSON file, LocalApplicationData/credential-store-stand-in/credentials.json,
// one entry per target name, readable and writable by that user only (file 0600, folder 0700).
// The secrets are not encrypted in the file: a key for them would have to sit beside it with the same
// permissions, which would add nothing. Only what the program calls is here.

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meziantou.Framework.Win32;

/// <summary>How long a credential is kept. Only the persistent kind is offered.</summary>
public enum CredentialPersistence
{
    /// <summary>Kept across sessions for this user on this machine.</summary>
    LocalMachine = 2,
}

/// <summary>A stored credential.</summary>
public sealed class Credential
{
    internal Credential(string applicationName, string? userName, string? password)
    {
        ApplicationName = applicationName;
        UserName = userName;
        Password = password;
    }

    /// <summary>The target name the credential is stored under.</summary>
    public string ApplicationName { get; }

    /// <summary>The user name stored with it.</summary>
    public string? UserName { get; }

    /// <summary>The secret stored with it.</summary>
    public string? Password { get; }
}

/// <summary>Reads, writes and deletes the current user's stored credentials.</summary>
public static class CredentialManager
{
    private static readonly object StoreLock = new();

    /// <summary>The credential stored under <paramref name="applicationName"/>, or null if there is none.</summary>
    public static Credential? ReadCredential(string applicationName)
    {
        ArgumentNullException.ThrowIfNull(applicationName);
        lock (StoreLock)
        {
            var store = Load();
            foreach (var (target, entry) in store)
            {
                if (store.Comparer.Equals(target, applicationName))
                    return new Credential(target, entry.UserName, entry.Secret);
            }
            return null;
        }
    }

    /// <summary>Stores a credential under <paramref name="applicationName"/>, replacing any one there.</summary>
    public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
    {
        ArgumentNullException.ThrowIfNull(applicationName);
        // Unlike the library, this stub sets no limit on the secret's length; the library throws
        // ArgumentOutOfRangeException for a secret too long for the Windows Credential Manager.
        if (!Enum.IsDefined(persistence))
            throw new ArgumentOutOfRangeException(nameof(persistence), persistence, "Unknown persistence.");

        lock (StoreLock)
        {
            using var fileLock = LockStore();
            var store = Load();
            store[applicationName] = new Entry { UserName = userName, Secret = secret };
            Save(store);
        }
    }

    /// <summary>Deletes the credential stored under <paramref name="applicationName"/>, if there is one.</summary>
    public static void DeleteCredential(string applicationName)
    {
        ArgumentNullException.ThrowIfNull(applicationName);
        lock (StoreLock)
        {
            using var fileLock = LockStore();
            var store = Load();
            if (store.Remove(applicationName))
                Save(store);
        }
    }

    private static string StoreFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "credential-store-stand-in");

    private static string StorePath => Path.Combine(StoreFolder, "credentials.json");

    // Held while a change is read, made and written, so that two processes don't lose each other's
    // changes. Readers need no lock: the store is replaced whole by a rename.
    private static FileStream LockStore()
    {
        CreateStoreFolder();
        var lockPath = Path.Combine(StoreFolder, "credentials.lock");
        var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                return new FileStream(lockPath, options);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }

    private static void CreateStoreFolder()
    {
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(StoreFolder);
        else
            Directory.CreateDirectory(StoreFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static Dictionary<string, Entry> Load()
    {
        var path = StorePath;
        if (!File.Exists(path))
            return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        var json = File.ReadAllText(path);
        var file = JsonSerializer.Deserialize(json, StoreJsonContext.Default.StoreFile);
        // Target names are compared without regard to case, as Windows does.
        return new Dictionary<string, Entry>(file?.Credentials ?? new Dictionary<string, Entry>(), StringComparer.OrdinalIgnoreCase);
    }

    private static void Save(Dictionary<string, Entry> store)
    {
        CreateStoreFolder();
        var folder = StoreFolder;

        var json = JsonSerializer.Serialize(new StoreFile { Credentials = store }, StoreJsonContext.Default.StoreFile);

        // Written beside the store, then moved over it: the store is never half written.
        var tempPath = Path.Combine(folder, $"credentials.json.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(tempPath, options))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
            }
            File.Move(tempPath, StorePath, overwrite: true);
        }
        finally
        {
            try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    internal sealed class StoreFile
    {
        [JsonPropertyName("credentials")]
        public Dictionary<string, Entry>? Credentials { get; set; }
    }

    internal sealed class Entry
    {
        [JsonPropertyName("userName")]
        public string? UserName { get; set; }

        [JsonPropertyName("secret")]
        public string? Secret { get; set; }
    }
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(CredentialManager.StoreFile))]
internal sealed partial class StoreJsonContext : JsonSerializerContext
{
}
