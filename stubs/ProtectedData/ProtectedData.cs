// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData): the real one works on
// Windows only. This one encrypts with AES-256-GCM under a per-user key that it creates once in
// LocalApplicationData/dpapi-stand-in/user.key (mode 0600, folder 0700). The optional entropy is
// bound in as associated data, so Unprotect needs the same entropy, as with DPAPI.
// Only what the program calls is here: Protect, Unprotect and the CurrentUser scope.

namespace System.Security.Cryptography;

/// <summary>The scope of the protection. Only the current user's is offered.</summary>
public enum DataProtectionScope
{
    /// <summary>Only the user who protected the data can unprotect it.</summary>
    CurrentUser = 0,
}

/// <summary>Protects and unprotects data for the current user.</summary>
public static class ProtectedData
{
    // Layout of protected data: magic (4) | version (1) | nonce (12) | tag (16) | ciphertext.
    private static readonly byte[] Magic = "PDSI"u8.ToArray();
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int HeaderSize = 4 + 1 + NonceSize + TagSize;

    private static readonly object KeyLock = new();
    private static byte[]? _key;

    /// <summary>Encrypts <paramref name="userData"/> for the current user.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        CheckScope(scope);

        var result = new byte[HeaderSize + userData.Length];
        Magic.CopyTo(result, 0);
        result[4] = Version;
        var nonce = result.AsSpan(5, NonceSize);
        var tag = result.AsSpan(5 + NonceSize, TagSize);
        var cipher = result.AsSpan(HeaderSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, AssociatedData(optionalEntropy));
        return result;
    }

    /// <summary>Decrypts data that <see cref="Protect"/> made for the current user.</summary>
    /// <exception cref="CryptographicException">The data is not protected data of this user, was changed, or the entropy differs.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        CheckScope(scope);

        if (encryptedData.Length < HeaderSize
            || !encryptedData.AsSpan(0, 4).SequenceEqual(Magic)
            || encryptedData[4] != Version)
        {
            throw new CryptographicException("The data is not protected data.");
        }

        var nonce = encryptedData.AsSpan(5, NonceSize);
        var tag = encryptedData.AsSpan(5 + NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(HeaderSize);
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Decrypt(nonce, cipher, tag, plain, AssociatedData(optionalEntropy));
        return plain;
    }

    private static void CheckScope(DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser)
            throw new ArgumentOutOfRangeException(nameof(scope), scope, "Only DataProtectionScope.CurrentUser is supported.");
    }

    private static byte[] AssociatedData(byte[]? optionalEntropy)
    {
        // The header is bound in too, so it can't be changed without failing the tag check.
        var ad = new byte[5 + (optionalEntropy?.Length ?? 0)];
        Magic.CopyTo(ad, 0);
        ad[4] = Version;
        optionalEntropy?.CopyTo(ad, 5);
        return ad;
    }

    private static byte[] GetKey()
    {
        lock (KeyLock)
        {
            return _key ??= LoadOrCreateKey();
        }
    }

    private static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "dpapi-stand-in");
        var keyPath = Path.Combine(folder, "user.key");

        if (!File.Exists(keyPath))
        {
            CreateOwnerOnlyFolder(folder);

            // Written to a temporary file first, then moved into place without overwriting, so two
            // processes starting at once agree on one key and nobody reads a half-written file.
            var key = RandomNumberGenerator.GetBytes(KeySize);
            var tempPath = Path.Combine(folder, $"user.key.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var stream = new FileStream(tempPath, options))
                {
                    stream.Write(key);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(tempPath, keyPath, overwrite: false);
                return key;
            }
            catch (IOException) when (File.Exists(keyPath))
            {
                // Another process made the key first: use that one.
            }
            finally
            {
                try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        var existing = File.ReadAllBytes(keyPath);
        if (existing.Length != KeySize)
            throw new CryptographicException($"The key file {keyPath} is damaged.");
        return existing;
    }

    private static void CreateOwnerOnlyFolder(string folder)
    {
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(folder);
        else
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
