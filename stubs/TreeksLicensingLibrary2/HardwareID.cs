// Stand-in for TreeksLicensingLibrary2's HardwareID (the library is not served here): gives an id
// computed from this machine, formatted like a hardware id. It is a salted SHA-256 (HMAC) of the
// machine id (/etc/machine-id, else /var/lib/dbus/machine-id, else the machine name), so the raw
// machine id is not shown. It grants nothing: the licensing stand-in refuses every activation.

using System.Security.Cryptography;
using System.Text;

namespace TreeksLicensingLibrary2;

/// <summary>Gives this machine's hardware id.</summary>
public sealed class HardwareID
{
    private static readonly string[] MachineIdFiles = { "/etc/machine-id", "/var/lib/dbus/machine-id" };

    // Application-specific salt, so this id can't be matched with other programs' ids of the machine.
    private static readonly byte[] IdSalt = Encoding.UTF8.GetBytes("NordeLix OLM to Office 365 Migration Tool hardware id");

    private static readonly Lazy<string> Id = new(Compute);

    /// <summary>This machine's hardware id, e.g. <c>3F2A-91C0-7D44-0B1E-A6C8</c>.</summary>
    public string ActualHardwareID() => Id.Value;

    /// <summary>
    /// This machine's hardware id. The flag is accepted so the caller compiles unchanged; the id is
    /// the same whichever it is.
    /// </summary>
    public string get_ActualHardwareID(bool option) => Id.Value;

    private static string Compute()
    {
        var source = ReadMachineId() ?? ("name:" + Environment.MachineName);
        var hash = HMACSHA256.HashData(IdSalt, Encoding.UTF8.GetBytes(source));
        var hex = Convert.ToHexString(hash, 0, 10); // 20 hex digits
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string? ReadMachineId()
    {
        foreach (var path in MachineIdFiles)
        {
            try
            {
                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path).Trim();
                    if (text.Length > 0)
                        return "machine-id:" + text;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return null;
    }
}
