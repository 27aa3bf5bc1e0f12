using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;

namespace RalmeRex.ViewModels
{
    public partial class AboutWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _productName = "OLM to Office 365 Migration Tool";

        [ObservableProperty]
        private string _version = "2.4.0";

        [ObservableProperty]
        private string _copyright = "© 2026 NordeLix Software (P) LTD. All rights reserved.";

        public AboutWindowViewModel()
        {
        }

        [RelayCommand]
        public void WebsiteTileClicked(object sender)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; with it
                // false, Process.Start would try to run the address as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.nordelix.com",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
               
            }
        }

        [RelayCommand]
        public void SalesTileClicked(object sender)
        {
            try
            {
                var email = "sales@nordelix.com";
                string mailUri = "mailto:" + email;

                Process.Start(new ProcessStartInfo
                {
                    FileName = mailUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
               
            }
        }


        [RelayCommand]
        public void SupportTileClicked(object sender)
        {
            try
            {
                var email = "support@nordelix.com";
                string mailUri = "mailto:" + email;

                Process.Start(new ProcessStartInfo
                {
                    FileName = mailUri,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
               
            }
        }


        [RelayCommand]
        private void OpenLink(string? link)
        {
            // A null link returns before anything is started; an empty or malformed string still
            // reaches Process.Start, and its exception is swallowed by the catch.
            if (link == null) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = link,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
              
            }
        }
    }
}
