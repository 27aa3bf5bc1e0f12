/*
 * Code-behind for a contacts view that answers its buttons and list selections. Picking a folder
 * node in the tree opens that node's OLM file, reads the folder's messages as contacts sorted by
 * full name, and hands them to the ContactViewModel; picking a contact in the list sets the view
 * model's selected contact. The other buttons open modal dialogs owned by the hosting window, or
 * open a web page in the default browser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RalmeRex.Views
{
    public partial class ContactView : UserControl
    {
        /// <summary>
        /// Null while the view is not attached to a visual tree, or when its top level is not a
        /// Window.
        /// </summary>
        private Window HostWindow => TopLevel.GetTopLevel(this) as Window;

        public ContactView()
        {
            BuildLayout();
        }

        // The layout is built before the view joins a window: the application's resources answer then
        private object? FindResource(string key) => this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        private async void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialogs need an owner window, so clicks before the view is attached do
            // nothing.
            if (HostWindow != null)
            {
                var aboutWindow = new AboutWindow();
                await aboutWindow.ShowDialog(HostWindow);
            }
        }

        private async void OfflineActivationButton_Click(object sender, RoutedEventArgs e)
        {
            if (HostWindow != null)
            {
                var offlineActivationWindow = new OfflineLicenseWindow();
                await offlineActivationWindow.ShowDialog(HostWindow);
            }
        }

        private void SoftwareGuideButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser on .NET
                // Core.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/pst-to-office-365-migration-tool/how-it-works.php",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        private async void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ContactViewModel vm)
            {
                // Clearing first means an unselected node, a node without an entry id, or a failed
                // read all end with an empty list and no selected contact.
                vm.Contacts.Clear();
                vm.FilteredContacts.Clear();
                vm.SelectedContact = null;

                if (ContactsFolderTree.SelectedItem is TreeNode node && !string.IsNullOrEmpty(node.EntryIdString))
                {
                    try
                    {
                    // The file opens read-only and lets others read it too; both disposables close
                    // when the try block ends, so all messages are read before then.
                    using var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var olmStorage = new Aspose.Email.Storage.Olm.OlmStorage(fileStream);
                    var olmFolder = OlmStorageExtension.GetFolder(olmStorage, node.EntryIdString);

                    if (olmFolder != null)
                    {
                        foreach (var mapiMessage in olmFolder.EnumerateMapiMessages())
                        {
                            vm.Contacts.Add(ContactInfo.FromMapiMessage(mapiMessage));
                        }

                        // Replaces the collection rather than sorting it in place, so the view
                        // model receives a new instance.
                        vm.Contacts = new ObservableCollection<ContactInfo>(vm.Contacts.OrderBy(contact => contact.FullName));
                    }
                    }
                    catch (Exception)
                    {
                    }
                }

                vm.UpdateContacts();
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ContactViewModel vm)
            {
                try
                {
                    var selectedContact = ContactListView.SelectedItem as ContactInfo;
                    // A null selection, as when the list is cleared, leaves the view model's
                    // selected contact unchanged.
                    if (selectedContact != null)
                    {
                        vm.SelectedContact = selectedContact;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
