/*
 * Handles clicks for the mail tree view: opening a search dialog over the loaded nodes, exporting
 * one node's file through an export dialog, and removing or clearing loaded file paths held by the
 * main window's view model. After paths change, the tree is cleared, and rebuilt when a single
 * path was removed. Errors from these steps are shown in a message box instead of being rethrown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RalmeRex.Views
{
    public partial class MailView : UserControl
    {
        private async void SearchButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MailViewModel vm) return;
            // An empty Nodes collection means no folder has been opened yet, so the user is
            // prompted instead of getting a dialog with nothing to search.
            if (vm.Nodes.Count <= 0) { await MessageBox.ShowAsync(HostWindow, "Please click on open button to select the folder!", "Message", false, "OK"); return; }
            var window = new SearchMailWindow();
            // The search view model gets the same Nodes collection the tree shows.
            var vms = new SearchMailViewModel(vm.Nodes);
            window.DataContext = vms;
            await window.ShowDialog(HostWindow);
        }

        private async void ExportMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            var sourceMenuItem = sender as MenuItem;
            if (sourceMenuItem == null) return;
            // The menu item's DataContext is the tree node it was opened on; nodes with no File
            // value are skipped because the export needs a path.
            var node = sourceMenuItem.DataContext as TreeNode;
            if (node == null) return;
            if (string.IsNullOrEmpty(node.File)) return;

            string fileName = node.File;
            // The export view model takes a collection of paths, which here holds only the
            // selected file.
            var paths = new ObservableCollection<string>() { fileName };
            try
            {
            var vm = new ExportWindowViewModel(paths);
            var win = new ExportWindow(HostWindow) { DataContext = vm };
            await win.ShowDialog(HostWindow);
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(HostWindow!, ex.Message, "Error", false, "OK");
            }
        }

        private async void RemoveNode_Click(object? sender, RoutedEventArgs e)
        {
            var sourceMenuItem = sender as MenuItem;
            if (sourceMenuItem == null) return;
            var node = sourceMenuItem.DataContext as TreeNode;
            if (node == null) return;

            MainWindow? window = HostWindow as MainWindow;
            try
            {
                var mainViewModel = window?.DataContext as MainWindowViewModel;
                // Nodes whose File is not among the loaded paths are left alone, so no tree
                // rebuild happens for them.
                if (mainViewModel != null && mainViewModel.OlmFilePaths.Contains(node.File))
                {
                    mainViewModel.OlmFilePaths.Remove(node.File);
                    // The tree is cleared first and then rebuilt from the remaining paths.
                    await ClearTree(mainViewModel);
                    await RefreshTree(mainViewModel);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(window!, ex.Message, "Error", false, "OK");
            }
        }

        private async void ClearButton_Click(object? sender, RoutedEventArgs e)
        {
            MainWindow? window = HostWindow as MainWindow;
            try
            {
                var mainViewModel = window?.DataContext as MainWindowViewModel;
                if (mainViewModel != null)
                {
                    // Only ClearTree follows, with no refresh, since no paths remain.
                    mainViewModel.OlmFilePaths.Clear();
                    await ClearTree(mainViewModel);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(window!, ex.Message, "Error", false, "OK");
            }
        }
    }
}
