/*
 * Holds login window state: a fixed list of server host names, the chosen host, busy and logged-in
 * flags, and a target mailbox.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace RalmeRex.ViewModels
{
    public partial class ServerLoginWindowViewModel : ViewModelBase
    {
        public ObservableCollection<string> Servers { get; } = new()
        {
            "outlook.office365.com",
            "outlook.office365.de",
            "outlook.office365.us",
            "partner.outlook.cn"
        };

        [ObservableProperty]
        private string? selectedServer;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private bool isLoggedIn;

        [ObservableProperty]
        private string? targetMailbox;

        public ServerLoginWindowViewModel()
        {
            // Defaults to the first host, or null if the list is empty.
            SelectedServer = Servers.Count > 0 ? Servers[0] : null;
        }

        [RelayCommand]
        private void Login()
        {
        }
    }
}
