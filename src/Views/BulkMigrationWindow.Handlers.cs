/*
 * Handles the bulk migration window's user actions: loading a CSV of mailbox rows, editing rows,
 * choosing per-row OLM files and starting a migration. The view model in DataContext owns
 * CsvLines, and each row's PropertyChanged watcher offers to copy a date filter, mailbox type or
 * subfolder name to every row. The Next button runs in order: local checks, a modal login,
 * row-by-row validation through a Graph client built from the returned credentials, then a modal
 * progress window fed with the checked rows. Sizing and centring are posted to the UI dispatcher
 * at background priority.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RalmeRex.Helpers;
using RalmeRex.Models;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using RalmeRex.Views;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalmeRex.Helpers.Enums;

namespace RalmeRex
{
    public partial class BulkMigrationWindow : Window
    {
        /// <summary>
        /// Re-entrancy guard for the row watchers: while set, every row PropertyChanged event is
        /// ignored, so the apply-to-all loops do not trigger further prompts from the rows they
        /// update.
        /// </summary>
        private bool _popupShown = false;
        /// <summary>
        /// Window passed to the constructor; it is a fallback owner for centring and the reference
        /// for screen-based sizing after a CSV load.
        /// </summary>
        private Window ParentWindow;
        /// <summary>
        /// Set only after a successful login in NextButton_Click, and used to build the Graph
        /// client and the progress view model.
        /// </summary>
        public Credentials Credentials { get; set; }
        /// <summary>
        /// Graph client rebuilt on every confirmed login and shared by the validation of all
        /// checked rows in that run.
        /// </summary>
        public GraphServiceClient _graphClient { get; set; }
        /// <summary>
        /// Owner is set so the window centres on and stays with the parent.
        /// </summary>
        public BulkMigrationWindow(Window parentWindow)
        {
            InitializeComponent();

            ParentWindow = parentWindow;
            Owner = parentWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var viewModel = new BulkMigrationViewModel();
            DataContext = viewModel;

            // Watchers, sizing and centring wait for Opened so that Screens, RenderScaling and
            // Bounds have real values.
            this.Opened += (_, __) =>
            {
                SetupModelPropertyWatchers(viewModel);
                AdjustWindowSize(parentWindow);
                CenterOverOwner();
            };
            // Any size change, such as the grid growing after a CSV load, recentres the window
            // over its owner.
            this.SizeChanged += (_, __) =>
            {
                CenterOverOwner();
            };
            
        }

        /// <summary>
        /// The top level of a Window is the window itself, so this resolves to this window whenever
        /// it is attached.
        /// </summary>
        private Window? HostWindow =>
             TopLevel.GetTopLevel(this) as Window;

        /// <summary>
        /// Caps the window at 95% of the working area of the parent's screen and gives the grid
        /// half of its height. The working area is in physical pixels, so it is divided by the
        /// parent's scaling to get DIPs. Example: a 1920x1040 area at scaling 1.5 gives 1280x693.33
        /// DIPs, so MaxWidth 1216, MaxHeight about 658.7 and a grid height of about 346.7.
        /// </summary>
        private void AdjustWindowSize(Window parentWindow)
        {
            // Background priority lets pending layout finish before the screen is measured.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // When no screen is found, the limits stay as they are but the window is still
                // recentred.
                if (parentWindow == null) return;
                var screen = this.Screens.ScreenFromVisual(parentWindow);

                if (screen != null)
                {
                    double scaling = parentWindow.RenderScaling;
                    double screenWidth = screen.WorkingArea.Width / scaling;
                    double screenHeight = screen.WorkingArea.Height / scaling;
                    this.MaxWidth = screenWidth * 0.95;
                    this.MaxHeight = screenHeight * 0.95;
                    DataGrid.Height = screenHeight * 0.5;
                }
                CenterOverOwner();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Computes a top-left pixel position that centres this window on its owner, in screen
        /// pixels. Example: owner at (100, 50) with Bounds 800x600 and scaling 1.25 gives 1000x750
        /// px; a 600x400 child at scaling 1.25 is 750x500 px, so x = 100 + (1000 - 750) / 2 = 225
        /// and y = 50 + (750 - 500) / 2 = 175.
        /// </summary>
        private void CenterOverOwner()
        {
            var owner = (Window?)(Owner ?? ParentWindow);
            if (owner == null) return;

            // Use LOGICAL DIPs from Bounds, not PixelSize
            var ownerPos = owner.Position;
            double ownerScale = owner.RenderScaling;

            var ownerSizePx = owner.Bounds;
            double ownerWidth = ownerSizePx.Width * ownerScale;
            double ownerHeight = ownerSizePx.Height * ownerScale;

            // An explicit Width or Height wins; when it is NaN (auto-sized) or zero, the laid-out
            // Bounds are used.
            double childWidth = !double.IsNaN(Width) && Width > 0 ? Width : Bounds.Width;
            double childHeight = !double.IsNaN(Height) && Height > 0 ? Height : Bounds.Height;

            // Area follows ScaleFactor
            double childWidthPx = childWidth * RenderScaling;
            double childHeightPx = childHeight * RenderScaling;

            // Results are rounded to whole pixels because PixelPoint takes integers.
            int x = (int)Math.Round(ownerPos.X + (ownerWidth - childWidthPx) / 2);
            int y = (int)Math.Round(ownerPos.Y + (ownerHeight - childHeightPx) / 2);

            // The move is posted, not applied at once, so it lands after the current layout pass.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                this.Position = new PixelPoint(x, y);
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Hooks the rows that exist when the window opens and any row added later. Only NewItems
        /// is read, so a reset of the collection attaches nothing.
        /// </summary>
        private void SetupModelPropertyWatchers(BulkMigrationViewModel viewModel)
        {
            foreach (var item in viewModel.CsvLines)
                AttachPropertyWatcher(item, viewModel);

            viewModel.CsvLines.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (BulkMigrationInfo item in e.NewItems)
                        AttachPropertyWatcher(item, viewModel);
                }
            };
        }

        /// <summary>
        /// Watches one row and, when the collection has more than one row, offers to copy the
        /// changed setting to all rows. The async handler returns to the caller at its first await,
        /// so the dialog does not block the property setter that raised the event.
        /// </summary>
        private void AttachPropertyWatcher(BulkMigrationInfo item, BulkMigrationViewModel viewModel)
        {
            item.PropertyChanged += async (s, e) =>
            {
                // Ignores events raised while a prompt is open or while the loop below is updating
                // rows.
                if (_popupShown) return;

                if (s is not BulkMigrationInfo row) return;
                if (e.PropertyName == nameof(BulkMigrationInfo.IsDateFilterChecked) ||
                    e.PropertyName == nameof(BulkMigrationInfo.StartDate) ||
                    e.PropertyName == nameof(BulkMigrationInfo.EndDate))
                {
                    // A date filter is only offered for copying once it is enabled and both dates
                    // are set, so choosing the first date alone does not prompt.
                    if (row.IsDateFilterChecked && row.StartDate != null && row.EndDate != null && viewModel.CsvLines.Count > 1)
                    {
                        // An inverted range shows an error and returns before the guard is set.
                        // The row keeps the bad dates, and no copying is offered until they are
                        // changed again.
                        if (row.StartDate > row.EndDate)
                        {
                            await Views.MessageBox.ShowAsync(HostWindow, "Please select valid date range, start date must be smaller or equal to end date.", "Message", false, "Ok");
                            return;
                        }

                        // Raised before the dialog so the row updates made inside the loop return
                        // early at the guard.
                        _popupShown = true;

                        var result = await Views.MessageBox.ShowAsync(this, "Do you want to apply this date filter to all mailboxes?", "Apply to All", true, "Yes");
                        if (result == Views.MessageBox.MessageBoxResult.Ok)
                        {
                            foreach (var item in viewModel.CsvLines)
                            {
                                item.IsDateFilterChecked = true;
                                item.StartDate = row.StartDate;
                                item.EndDate = row.EndDate;
                            }
                        }
                        // The guard stays up for half a second after the loop so change events
                        // arriving late from bound controls are ignored too.
                        await Task.Delay(500);
                        _popupShown = false;
                    }
                }
                if (e.PropertyName == nameof(BulkMigrationInfo.SelectedMailboxType))
                {
                    // Any change of mailbox type, including a change made by code, prompts when
                    // there are two or more rows.
                    if (viewModel.CsvLines.Count > 1)
                    {
                        _popupShown = true;
                        var result = await Views.MessageBox.ShowAsync(this, $"Do you want to apply '{row.SelectedMailboxType}' to all rows?", "Apply to All", true, "Yes");
                        if (result == Views.MessageBox.MessageBoxResult.Ok)
                        {
                            foreach (var item in viewModel.CsvLines)
                            {
                                item.SelectedMailboxType = row.SelectedMailboxType;
                            }
                        }
                        await Task.Delay(500);
                        _popupShown = false;
                    }
                }
                if (e.PropertyName == nameof(BulkMigrationInfo.SubFolderName))
                {
                    // Clearing the subfolder name to empty does not prompt, so an empty value is
                    // never spread to other rows.
                    if (!string.IsNullOrEmpty(row.SubFolderName) && viewModel.CsvLines.Count > 1)
                    {
                        _popupShown = true;
                        var result = await Views.MessageBox.ShowAsync(this, "Do you want to apply '" + row.SubFolderName + "' as Subfolder name to all rows?", "Apply to All", true, "Yes");
                        if (result == Views.MessageBox.MessageBoxResult.Ok)
                        {
                            foreach (var item in viewModel.CsvLines)
                            {
                                item.SubFolderName = row.SubFolderName;
                            }
                        }
                        await Task.Delay(500);
                        _popupShown = false;
                    }
                }
            };
        }

        /// <summary>
        /// Dragging the border moves the window, which suits a window whose title area is drawn by
        /// its own markup.
        /// </summary>
        private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens a CSV picker and loads the first chosen file into the view model, then reports an
        /// empty result and resizes the window for the new grid contents.
        /// </summary>
        private async void BrowseCSVButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BulkMigrationViewModel viewModel)
            {
                // The picker is taken from the application's top level rather than from this
                // window.
                var topLevel = TopLevel.GetTopLevel(App.TopLevel);
                if (topLevel == null) return;

                var storageProvider = topLevel.StorageProvider;

                var options = new FilePickerOpenOptions
                {
                    Title = "Select CSV File",
                    FileTypeFilter = new List<FilePickerFileType>
                    {
                        new FilePickerFileType("CSV File")
                        {
                            Patterns = new List<string> { "*.csv" },
                            MimeTypes = new List<string> { "text/csv" }
                        }
                    },
                    AllowMultiple = true
                };

                var files = await storageProvider.OpenFilePickerAsync(options);

                if (files.Count > 0)
                {
                    // Only the first picked file is loaded, even though several may be selected. A
                    // file with no local path is skipped, and the empty-grid message below can
                    // still appear.
                    var localPath = files[0].Path?.LocalPath;
                    if (!string.IsNullOrEmpty(localPath))
                    {
                        await viewModel.LoadCsvAsync(localPath);
                    }
                    // A row count of zero after loading is treated as an empty file or one with
                    // unrecognised columns.
                    if (viewModel.CsvLines.Count <= 0)
                    {
                        await Views.MessageBox.ShowAsync(this, "Selected CSV file is empty or contains invalid columns. Please select a valid comma (,) delimited CSV file.", "Message", false, "OK");
                    }
                    // The grid height and window limits are recomputed because the loaded rows
                    // change the content size.
                    AdjustWindowSize(ParentWindow);
                }
            }
        }

        private void AddRow_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (DataContext is BulkMigrationViewModel viewModel)
            {
                viewModel.AddRow();
            }
        }

        private void RemoveRow_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (DataContext is BulkMigrationViewModel viewModel)
            {
                viewModel.RemoveRow();
            }
        }

        private void ClearRows_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (DataContext is BulkMigrationViewModel viewModel)
            {
                viewModel.ClearRows();
            }
        }

        /// <summary>
        /// Main migration flow. Each failed precondition shows a message and returns while the
        /// window is still enabled; after that point every exit path re-enables the window before
        /// showing a dialog.
        /// </summary>
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BulkMigrationViewModel viewModel) return;

            if (viewModel.CsvLines.Count < 1)
            {
                await Views.MessageBox.ShowAsync(this, "Please add at least one user using the CSV file or the Add Row option.", "Message", false, "OK");
                return;
            }

            // CsvLines holding rows does not mean any are ticked, so a second check requires at
            // least one checked row.
            if (!viewModel.IsDataGridItemChecked())
            {
                await Views.MessageBox.ShowAsync(this, "Please select at least one user from the list to migrate.", "Message", false, "OK");
                return;
            }

            if (string.IsNullOrEmpty(viewModel.DestinationPath))
            {
                viewModel.IsProcessing = false;
                await Views.MessageBox.ShowAsync(this, "Please select a location to store logs.", "Message", false, "OK");
                return;
            }

            // The window is disabled while the login dialog and validation run, which blocks
            // further clicks on Next.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => this.IsEnabled = false, Avalonia.Threading.DispatcherPriority.Background);

            var loginWindow = new BulkMicrosoftLoginWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            await loginWindow.ShowDialog(this);

            // Any result other than Ok, such as cancelling the login, goes to the else branch
            // below, which only re-enables the window.
            if (loginWindow.Result == Helpers.Enums.DialogResult.Ok)
            {
                Credentials = loginWindow.Credentials;
                bool anyInvalid = false;
                _graphClient = BulkGraphOfficeHelper.CreateGraphClient(Credentials.ClientId, Credentials.TenantId, Credentials.ClientSecret);

                // Run validation sequentially to avoid high CPU/Network spikes
                foreach (var row in viewModel.CsvLines)
                {
                    // Only checked rows are validated. Each result replaces the row's previous
                    // flag and message, so rows fixed since the last attempt lose their highlight.
                    if (row.IsChecked)
                    {
                        var (isValid, error) = await row.IsValidAsync(_graphClient);
                        if (!isValid)
                        {
                            row.IsInvalid = true;
                            row.ErrorMessage = error;
                            anyInvalid = true;
                        }
                        else
                        {
                            row.IsInvalid = false;
                            row.ErrorMessage = string.Empty;
                        }
                    }
                }

                // Resume parent window immediately after validation
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => this.IsEnabled = true, Avalonia.Threading.DispatcherPriority.Background);

                // Lets the view model show whether any row failed in this run.
                viewModel.HasInvalidRows = anyInvalid;

                // One failing row stops the run; valid rows are not migrated until all checked
                // rows pass.
                if (anyInvalid)
                {
                    await Views.MessageBox.ShowAsync(this.HostWindow, "Highlighted rows contain invalid entries (You can see the error(s) by hovering the pointer over the highlighted row(s)). Please review and rectify them before proceeding.", "Error", false, "OK");
                    return;
                }

                // BulkMigrationList is rebuilt from scratch for each run, so rows unchecked since
                // a previous run are dropped. Each chosen row is stamped with the server picked in
                // the login dialog.
                if (viewModel.IsDataGridItemChecked())
                {
                    viewModel.BulkMigrationList.Clear();
                    foreach (var item in viewModel.CsvLines.Where(f => f.IsChecked))
                    {
                        item.Server = loginWindow.SelectedServer;
                        viewModel.BulkMigrationList.Add(item);
                    }
                }

                // The progress window gets the credentials, the rows to migrate and the log
                // folder; the migration itself runs behind that dialog.
                var progressVm = new BulkProgressViewModel(
                    Credentials,
                    viewModel.BulkMigrationList,
                    viewModel.DestinationPath
                );

                var progressWindow = new BulkProgressWindow
                {
                    DataContext = progressVm
                };

                await progressWindow.ShowDialog(this);

                // Ok means the run completed. Error shows the window's own message, or a general
                // cancel text when it is blank; any other result shows nothing.
                if (progressWindow.Result == Helpers.Enums.DialogResult.Ok)
                {
                    await Views.MessageBox.ShowAsync(this.HostWindow, "Migration completed! Please check logs for more details in Migration History.", "Success", false, "OK");
                }
                else if (progressWindow.Result == Helpers.Enums.DialogResult.Error)
                {
                    string friendlyMessage = string.IsNullOrWhiteSpace(progressWindow.Error)
                                 ? "Process cancelled by user or an unknown error occurred."
                                 : progressWindow.Error;
                    await Views.MessageBox.ShowAsync(this.HostWindow, friendlyMessage, "Message", false, "OK");
                }

            }
            else
            {
                // Ensure parent window is re-enabled if login is cancelled
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => this.IsEnabled = true, Avalonia.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Opens the shared options dialog and, on Ok, overwrites every row's content, incremental,
        /// date, subfolder and mailbox type settings with the chosen values.
        /// </summary>
        private async void MigrateOptionButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BulkMigrationViewModel viewModel)
            {
                if (viewModel.CsvLines.Count < 1)
                {
                    await Views.MessageBox.ShowAsync(this, "Please add at least one user using the CSV file or the Add Row option.", "Message", false, "OK");
                    return;
                }

                var optionWindow = new BulkMigrationOptionWindow();
                await optionWindow.ShowDialog(this);

                if (optionWindow.Result == Helpers.Enums.DialogResult.Ok)
                {
                    foreach (var item in viewModel.CsvLines)
                    {
                        item.IsMail = optionWindow.IsMail;
                        item.IsContact = optionWindow.IsContact;
                        item.IsCalendar = optionWindow.IsCalendar;
                        item.IsTask = optionWindow.IsTask;
                        item.IsNote = optionWindow.IsNote;
                        item.IsIncrementalChecked = optionWindow.IsIncrementalChecked;
                        item.IsDateFilterChecked = optionWindow.IsDateFilterChecked;
                        item.StartDate = optionWindow.StartDate;
                        item.EndDate = optionWindow.EndDate;
                        item.SubFolderName = optionWindow.ArchiveName;
                        // Group wins over Primary, and Archive is used when neither is checked.
                        // Example: with both Group and Primary checked, the row becomes Group.
                        item.SelectedMailboxType = optionWindow.IsGroupChecked ? MailboxType.Group : optionWindow.IsPrimaryChecked ? MailboxType.Primary : MailboxType.Archive;
                    }
                }
            }
        }

        /// <summary>
        /// Checkbox handler that offers to copy a row's date range to all rows. It only prompts
        /// when both dates are already set, and unlike the row watcher it has no row-count check
        /// and does not use the guard.
        /// </summary>
        private async void DateFilter_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.DataContext is BulkMigrationInfo selectedRow)
                {
                    if (DataContext is BulkMigrationViewModel viewModel)
                    {
                        if (selectedRow.StartDate.HasValue && selectedRow.EndDate.HasValue)
                        {
                            var result = await Views.MessageBox.ShowAsync(this.HostWindow, "Do you want to apply this date filter to all rows?", "Apply Date Filter", true, "Yes");
                            if (result == Views.MessageBox.MessageBoxResult.Ok)
                            {
                                foreach (var item in viewModel.CsvLines)
                                {
                                    item.IsDateFilterChecked = true;
                                    item.StartDate = selectedRow.StartDate;
                                    item.EndDate = selectedRow.EndDate;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens the sample CSV address through the operating system shell, so the default handler
        /// for web links loads it.
        /// </summary>
        private void DownloadCSV_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.samples.example/sample-csv/olm-to-office365-impersonate-export.csv",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// The dialog task is not awaited, so the handler returns as soon as the sample window
        /// opens.
        /// </summary>
        private void SampleCSV_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            var sampleCSVWindow = new SampleCSVWindow();
            sampleCSVWindow.ShowDialog(this);
        }

        /// <summary>
        /// Lets the user pick one OLM file for the row whose button was clicked and stores its
        /// local path on that row. Cancelling leaves the existing path unchanged.
        /// </summary>
        private async void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is BulkMigrationInfo item)
            {
                var topLevel = TopLevel.GetTopLevel(App.TopLevel);
                if (topLevel is null) return;

                var storageProvider = topLevel.StorageProvider;
                var filesPickerOptions = new FilePickerOpenOptions
                {
                    Title = "Open OLM File",
                    FileTypeFilter = new List<FilePickerFileType>()
                    {
                        new FilePickerFileType("OLM File")
                        {
                            Patterns = ["*.olm", "*.OLM"],
                            MimeTypes = ["application/octet-stream"]
                        }
                    },
                    AllowMultiple = false
                };

                var files = await storageProvider.OpenFilePickerAsync(filesPickerOptions);
                if (files.Count > 0)
                {
                    // With AllowMultiple off there is at most one file, so the loop assigns the
                    // path once.
                    foreach (var sFile in files)
                    {
                        string filePath = sFile.Path.LocalPath;
                        item.OstFilePath = filePath;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the migration history modally over this window.
        /// </summary>
        private async void MigrationHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            var historyWindow = new HistoryWindow();
            await historyWindow.ShowDialog(HostWindow);
        }
    }
}
