/*
 * Holds offline license activation state as observable properties: a contact address, the hardware
 * ID, the chosen license file path, and flags for whether the hardware ID and the contact address
 * were copied.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace RalmeRex.ViewModels
{
    using CommunityToolkit.Mvvm.ComponentModel;

    internal partial class OfflineLicenseViewModel : ViewModelBase
    {
        [ObservableProperty] private string _activationEmail = "support@nordelix.com";
        [ObservableProperty] private string _hardwareID = "";
        [ObservableProperty] private string _licenseFilePath = "";
        [ObservableProperty] private bool _isHardwareIDCopied = false;
        [ObservableProperty] private bool _isActivationEmailCopied = false;
    }
}
