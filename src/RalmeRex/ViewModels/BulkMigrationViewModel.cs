/*
 * Holds the editable list of PST file and user name pairs for bulk migration, plus the chosen
 * destination folder. Rows come from a CSV file through LoadCsvAsync or from AddRow as blank
 * entries, and leave through RemoveRow or ClearRows. The select-all flag pushes its value to the
 * IsChecked of every row, and IsDataGridItemChecked reports whether any row is ticked.
 * DestinationPathFolder asks the storage provider of the top-level window for a folder and stores
 * it as a local file-system path.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRex.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace RalmeRex.ViewModels
{
    public partial class BulkMigrationViewModel : ViewModelBase
    {
        public ObservableCollection<BulkMigrationInfo> CsvLines { get; set; } = new();

        public ObservableCollection<BulkMigrationInfo> BulkMigrationList = new();

        [ObservableProperty]
        private bool selectAll;

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isProcessing;

        [ObservableProperty]
        private bool hasInvalidRows;

        [ObservableProperty]
        private string destinationPath;

        public BulkMigrationViewModel()
        {
        }

        /// <summary>
        /// Generated hook that runs after SelectAll changes; it overwrites the checkbox of each row
        /// present now, so rows added later start unchecked whatever the flag says.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            foreach (var pst in CsvLines)
            {
                pst.IsChecked = value;
            }
        }

        public async Task LoadCsvAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) ||
                !File.Exists(filePath))
            {
                return;
            }

            try
            {
                using var reader = new StreamReader(filePath);

                var headerLine = reader.ReadLine();
                var firstLineCols = headerLine.Split(',');


                // The first line counts as a header unless its second field is an exact e-mail
                // address; a line like "Path,User" is skipped, while a data line is re-read after
                // the rewind below.
                if (firstLineCols.Length > 1 && IsValidEmail(firstLineCols[1]))
                {
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    // DiscardBufferedData is required after seeking the base stream; otherwise the
                    // reader would keep returning text it had already buffered past the first
                    // line.
                    reader.DiscardBufferedData();
                }

                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync();
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Fields are split on plain commas with no quote handling; only the first two
                    // fields are used, and any further columns are ignored.
                    var cols = line.Split(',');
                    if (cols.Length < 2)
                        continue;

                    var pstPath = cols[0];
                    var userName = cols[1];

                    // Duplicates match case-insensitively on both user name and path, and a row is
                    // added only if its PST file exists at load time, so loading the same CSV
                    // again adds nothing.
                    bool alreadyExists =
                                CsvLines.Any(x =>
                                    string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(x.PstFilePath, pstPath, StringComparison.OrdinalIgnoreCase));

                    if (!alreadyExists && File.Exists(pstPath))
                    {
                        CsvLines.Add(new BulkMigrationInfo
                        {
                            PstFilePath = pstPath,
                            UserName = userName,
                            IsChecked = false
                        });
                    }
                }
            }
            catch (Exception _)
            {
            }
        }

        /// <summary>
        /// Accepts only a string that MailAddress parses and whose parsed Address equals the input
        /// exactly; a "Name &lt;address&gt;" form parses but fails the comparison, and a parse
        /// exception yields false.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        public void AddRow()
        {
            // New rows go to the top of the list with empty fields, so they appear first for
            // editing.
            CsvLines.Insert(0, new BulkMigrationInfo
            {
                PstFilePath = "",
                UserName = "",
                IsChecked = false
            });
        }

        public void RemoveRow()
        {
            // ToList takes a snapshot first, because removing from CsvLines while enumerating the
            // live query would throw.
            var itemsToRemove = CsvLines.Where(x => x.IsChecked).ToList();

            foreach (var item in itemsToRemove)
            {
                if (item.IsChecked == true)
                {
                    CsvLines.Remove(item);
                }
            }
        }

        public void ClearRows()
        {
            CsvLines.Clear();
            // Resetting SelectAll also fires OnSelectAllChanged, which now loops over an empty
            // list and changes nothing else.
            SelectAll = false;
        }

        [RelayCommand]
        public async Task DestinationPathFolder()
        {
            // Without a top-level window or a storage provider, the command does nothing.
            if (App.TopLevel?.StorageProvider is not { } provider)
                return;

            var result =
                await provider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions
                    {
                        Title =
                            "Select Destination Folder"
                    });

            if (result.Count > 0)
            {
                var path =
                    result[0].Path;

                // Picker results are URIs; an absolute file URI goes through LocalPath, so escapes
                // like %20 become spaces, while a relative one is resolved against the current
                // directory.
                string localPath;
                if (path.IsAbsoluteUri)
                {
                    localPath = path.LocalPath;
                }
                else
                {
                    localPath =
                        System.IO.Path.GetFullPath(
                            path.OriginalString);
                }

                DestinationPath =
                    localPath;
            }
        }

        public bool IsDataGridItemChecked()
        {

            return CsvLines.Any(f => f.IsChecked);

        }

    }
}
