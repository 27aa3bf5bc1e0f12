/*
 * Holds online activation state as observable properties: an activation message that starts as a
 * prompt, and the entered serial number.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRex.ViewModels
{
    internal partial class OnlineLicenseViewModel : ViewModelBase
    {
        [ObservableProperty] private string _actvationMessage = "Activate purchased license";
        [ObservableProperty] private string _serialNumber = "";
    }
}
