// Stand-in for TreeksLicensingLibrary2 (not served here, and its licence server can't be reached):
// it always refuses. MyLicense stays null, and every activation, trial or licence-file call returns a
// plain refusal sentence (never "OK", never "error|..."), so each caller takes its "failed" path and
// shows that sentence. It makes no key, reads no date, and no setting, file, argument or environment
// variable turns it into a licence. Only the members the program calls are here.

namespace TreeksLicensingLibrary2.EasyIntegration;

/// <summary>
/// The licence handle the windows pass around. This build holds no licence and grants none.
/// </summary>
public sealed class TLLInterface
{
    // Returned by ActivateTrial.
    private const string TrialRefusal =
        "The licence server can't be reached from this build: trial activation refused.";

    // Returned by ActivateSerial.
    private const string SerialRefusal =
        "The licence server can't be reached from this build: activation refused.";

    // Returned by Register.
    private const string LicenseFileRefusal =
        "Licence files can't be checked in this build: offline activation refused.";

    /// <summary>Creates a handle with no licence.</summary>
    public TLLInterface()
    {
    }

    /// <summary>
    /// Creates a handle with no licence. The arguments (the product's init data, its password and a
    /// flag) are accepted so the caller compiles unchanged; none of them is read.
    /// </summary>
    public TLLInterface(string initChunk, string password, bool option)
    {
    }

    /// <summary>The current licence: always null in this build.</summary>
    public TLLLicense? MyLicense => null;

    /// <summary>Asks for a trial licence: always refused.</summary>
    public string ActivateTrial(string email) => TrialRefusal;

    /// <summary>Activates a serial number: always refused.</summary>
    public string ActivateSerial(string serialNumber, string name, string company, string email) => SerialRefusal;

    /// <summary>Registers an offline licence file's text: always refused.</summary>
    public string Register(string licenseText) => LicenseFileRefusal;
}

/// <summary>
/// The shape of a licence as the program reads it. No instance is ever made in this build
/// (the constructor is private and nothing calls it).
/// </summary>
public sealed class TLLLicense
{
    private TLLLicense()
    {
    }

    /// <summary>Whether the licence is a demo.</summary>
    public bool IsDemo => true;

    /// <summary>The features the licence allows.</summary>
    public IReadOnlySet<string> AllowedFeatures { get; } = new HashSet<string>();
}
