/*
 * Builds the bulk migration window's visual tree in code: a draggable title bar, row and CSV
 * action links, a 14-column grid bound to CsvLines, a log-folder picker, a validation spinner and
 * Cancel/Next buttons. Each control is wired to a click or pointer handler or bound to the data
 * context, so the view model feeds the grid, path and busy state. The helpers share resource-based
 * icon lookup and a binding that keeps icons and link text in the current accent color.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace RalmeRex
{
    public partial class BulkMigrationWindow : Window
    {
        /// <summary>
        /// Assigned only inside InitializeComponent and stays null until it runs; it is also
        /// registered under the name "DataGrid" so name lookups return this same instance.
        /// </summary>
        private DataGrid DataGrid;
        /// <summary>
        /// The label inside the Next button, held separately so its text can change while the icon
        /// beside it stays.
        /// </summary>
        private TextBlock ExportText;

        /// <summary>
        /// Sets window chrome, builds every control, and registers named controls last, because
        /// Complete seals the name scope against further registrations. Rows 0 and 3 each hold two
        /// children, kept apart by left and right alignment.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Bulk Migration";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowDecorations = WindowDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;

            var closeButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Width = 35,
                Height = 35,
                CornerRadius = new CornerRadius(17.5),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Content = new PathIcon { Data = FindIcon("DismissRegular"), Width = 12, Opacity = 0.8 }
            };
            closeButton.Click += CloseButton_Click;

            var titleBar = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new Image
                        {
                            Source = new Bitmap(AssetLoader.Open(new Uri("avares://NordeLix OLM to Office 365 Migration Tool/Assets/Images/nordelix.ico"))),
                            Width = 20,
                            Margin = new Thickness(0, 0, 5, 0)
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Text = "Bulk Migration",
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        closeButton
                    }
                }
            };
            titleBar.PointerPressed += Border_PointerPressed;

            var addRowLink = new ContentControl
            {
                [Grid.ColumnProperty] = 0,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CreateAccentIcon("AddRegular"),
                        new TextBlock { Text = "Add Row", VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };
            addRowLink.PointerPressed += AddRow_PointerPressed;

            var removeRowLink = new ContentControl
            {
                [Grid.ColumnProperty] = 1,
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(20, 0, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CreateAccentIcon("RemoveRegular"),
                        new TextBlock { Text = "Remove Row", VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };
            removeRowLink.PointerPressed += RemoveRow_PointerPressed;

            var clearRowsLink = new ContentControl
            {
                [Grid.ColumnProperty] = 2,
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(20, 0, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CreateAccentIcon("PaintBrushArrowUpRegular"),
                        new TextBlock { Text = "Clear Rows", VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };
            clearRowsLink.PointerPressed += ClearRows_PointerPressed;

            var rowActions = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children = { addRowLink, removeRowLink, clearRowsLink }
                    }
                }
            };

            var sampleCsvLink = new ContentControl
            {
                [Grid.ColumnProperty] = 0,
                [ToolTip.TipProperty] = "Click to have a look at the required structure of CSV file.",
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(20, 0, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CreateAccentIcon("EyeShowRegular"),
                        CreateLinkLabel("Sample CSV file structure")
                    }
                }
            };
            sampleCsvLink.PointerPressed += SampleCSV_PointerPressed;

            var downloadCsvLink = new ContentControl
            {
                [Grid.ColumnProperty] = 1,
                [ToolTip.TipProperty] = "Click to Download a sample CSV file.",
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(20, 0, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CreateAccentIcon("CloudDownloadRegular"),
                        CreateLinkLabel("Download sample CSV file")
                    }
                }
            };
            downloadCsvLink.PointerPressed += DownloadCSV_PointerPressed;

            var historyButton = CreatePrimaryButton(2, "Click to open the Migration History.", "HistoryRegular", "Migration History");
            historyButton.Click += MigrationHistoryButton_Click;

            var optionsButton = CreatePrimaryButton(3, "Click to apply same migration options to all rows at once.", "SettingsRegular", "Migration Options");
            optionsButton.Click += MigrateOptionButton_Click;

            var browseButton = CreatePrimaryButton(4, "Click to load OLM to Mailbox mapping.", "TableRegular", "Browse CSV file");
            browseButton.Click += BrowseCSVButton_Click;

            var csvActions = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { sampleCsvLink, downloadCsvLink, historyButton, optionsButton, browseButton }
            };

            DataGrid = new DataGrid
            {
                Name = "DataGrid",
                [Grid.RowProperty] = 1,
                [!DataGrid.ItemsSourceProperty] = new Binding("CsvLines"),
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                CanUserResizeColumns = false,
                BorderBrush = new ImmutableSolidColorBrush(0x75757575),
                BorderThickness = new Thickness(1),
                HeadersVisibility = DataGridHeadersVisibility.All,
                MinHeight = 200,
                Margin = new Thickness(0, 20, 0, 0)
            };
            DataGrid.Styles.Add(new Style(selector => selector.OfType<DataGridRow>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new Binding("RowBackground")),
                    new Setter(ToolTip.TipProperty, new Binding("ErrorMessage"))
                }
            });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn1Header), CellTemplate = CreateTemplate(BuildColumn1Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { Header = "OLM File Path", CellTemplate = CreateTemplate(BuildColumn2Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { Header = "Username", CellTemplate = CreateTemplate(BuildColumn3Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn4Header), CellTemplate = CreateTemplate(BuildColumn4Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn5Header), CellTemplate = CreateTemplate(BuildColumn5Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn6Header), CellTemplate = CreateTemplate(BuildColumn6Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn7Header), CellTemplate = CreateTemplate(BuildColumn7Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn8Header), CellTemplate = CreateTemplate(BuildColumn8Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn9Header), CellTemplate = CreateTemplate(BuildColumn9Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn10Header), CellTemplate = CreateTemplate(BuildColumn10Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn11Header), CellTemplate = CreateTemplate(BuildColumn11Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn12Header), CellTemplate = CreateTemplate(BuildColumn12Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn13Header), CellTemplate = CreateTemplate(BuildColumn13Cell) });
            DataGrid.Columns.Add(new DataGridTemplateColumn { HeaderTemplate = CreateTemplate(BuildColumn14Header), CellTemplate = CreateTemplate(BuildColumn14Cell) });

            var logLocation = new Grid
            {
                [Grid.RowProperty] = 2,
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(0, 30, 0, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Select a location to create logs",
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 5)
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBox
                            {
                                [Grid.ColumnProperty] = 0,
                                [!TextBox.TextProperty] = new Binding("DestinationPath"),
                                PlaceholderText = "Select a location to store logs",
                                IsReadOnly = true,
                                Height = 16,
                                Margin = new Thickness(0, 0, 10, 0)
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Height = 42,
                                Width = 42,
                                CornerRadius = new CornerRadius(21),
                                [!Button.CommandProperty] = new Binding("DestinationPathFolderCommand"),
                                [ToolTip.TipProperty] = "Select destination path",
                                Content = new PathIcon { Data = FindIcon("FolderOpenRegular"), Width = 20 }
                            }
                        }
                    }
                }
            };

            var spinner = new Arc { StartAngle = 0, SweepAngle = 80, StrokeThickness = 2, Classes = { "Spinner" } };
            spinner.Bind(Shape.StrokeProperty, spinner.GetResourceObservable("SystemAccentColor", ToAccentBrush));

            var validationIndicator = new Grid
            {
                [Grid.RowProperty] = 3,
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                [!Visual.IsVisibleProperty] = new Binding("IsProcessing"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 20, 0, 0),
                Children =
                {
                    new Grid
                    {
                        Height = 20,
                        Width = 20,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new Arc { StartAngle = 0, SweepAngle = 360, Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF), StrokeThickness = 2 },
                            spinner
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Text = "Validating input details...",
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10, 0, 10, 0)
                    }
                }
            };

            var cancelButton = new Button { Content = "Cancel" };
            cancelButton.Click += CloseButton_Click;

            ExportText = new TextBlock { Name = "ExportText", Text = "Next", VerticalAlignment = VerticalAlignment.Center };
            var nextButton = new Button
            {
                Classes = { "primaryButton" },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Children =
                    {
                        ExportText,
                        new PathIcon { Data = FindIcon("ShareRegular"), Width = 14 }
                    }
                }
            };
            nextButton.Click += NextButton_Click;

            var footer = new StackPanel
            {
                [Grid.RowProperty] = 3,
                Orientation = Orientation.Horizontal,
                Spacing = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0),
                Children = { cancelButton, nextButton }
            };

            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(20, 10, 20, 20),
                Children =
                {
                    titleBar,
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                        Margin = new Thickness(0, 20, 0, 0),
                        Children = { rowActions, csvActions, DataGrid, logLocation, validationIndicator, footer }
                    }
                }
            };

            var nameScope = new NameScope();
            nameScope.Register("DataGrid", DataGrid);
            nameScope.Register("ExportText", ExportText);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private Geometry FindIcon(string key)
        {
            // Yields null when the key is missing or the resource is not a Geometry, and the
            // PathIcon then draws nothing.
            return this.FindResource(key) as Geometry;
        }

        private static object ToAccentBrush(object value)
        {
            // The accent resource arrives as a Color, but brush properties need a brush, so a
            // Color is wrapped and any other value passes through unchanged.
            return value is Color color ? new ImmutableSolidColorBrush(color) : value;
        }

        private PathIcon CreateAccentIcon(string key)
        {
            // Width and Height are both 14, which keeps all action icons the same square size.
            var icon = new PathIcon { Data = FindIcon(key), Width = 14, Height = 14 };
            // Bound rather than set once, so the foreground follows the accent resource whenever
            // it changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("SystemAccentColor", ToAccentBrush));
            return icon;
        }

        private static TextBlock CreateLinkLabel(string text)
        {
            // Underlined text marks the label as a link, since its parent ContentControl handles
            // the click.
            var label = new TextBlock
            {
                Text = text,
                TextDecorations = TextDecorations.Underline,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Uses the same accent binding as CreateAccentIcon, so link text and icons share one
            // color.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("SystemAccentColor", ToAccentBrush));
            return label;
        }

        /// <summary>
        /// The column index places the button in the five-column CSV action grid, with columns 2 to
        /// 4 used.
        /// </summary>
        private Button CreatePrimaryButton(int column, string toolTip, string iconKey, string text)
        {
            return new Button
            {
                [Grid.ColumnProperty] = column,
                [ToolTip.TipProperty] = toolTip,
                Classes = { "primaryButton" },
                Margin = new Thickness(20, 0, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new PathIcon { Data = FindIcon(iconKey), Width = 14, Height = 14 },
                        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };
        }

        private static FuncDataTemplate CreateTemplate(Func<Control> build)
        {
            // The predicate matches every item and the data argument is ignored, so build runs for
            // each realized header or cell, giving each one a fresh control that takes the row's
            // DataContext.
            return new FuncDataTemplate(_ => true, (_, _) => build());
        }

        // Column templates: the builders of BulkMigrationWindow.axaml.cs and BulkMigrationWindow.ColumnTemplates.cs
        private Control BuildColumn1Header() => BuildSelectAllHeader();
        private Control BuildColumn1Cell() => BuildSelectCell();
        private Control BuildColumn2Cell() => BuildSourceCell();
        private Control BuildColumn3Cell() => BuildTargetMailboxEditor();
        private Control BuildColumn4Header() => BuildEmailsHeader();
        private Control BuildColumn4Cell() => BuildEmailsCell();
        private Control BuildColumn5Header() => BuildContactsHeader();
        private Control BuildColumn5Cell() => BuildContactsCell();
        private Control BuildColumn6Header() => BuildCalendarHeader();
        private Control BuildColumn6Cell() => BuildCalendarCell();
        private Control BuildColumn7Header() => BuildTasksHeader();
        private Control BuildColumn7Cell() => BuildTasksCell();
        private Control BuildColumn8Header() => BuildNotesHeader();
        private Control BuildColumn8Cell() => BuildNotesCell();
        private Control BuildColumn9Header() => BuildMigrateToHeader();
        // its StaticResource (MailboxTypeToStringConverter) is looked up from the application's resources
        private Control BuildColumn9Cell() => (Control)ColumnTemplates.BuildMigrateToCell(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null));
        /// <summary>
        /// These builders receive a null service provider.
        /// </summary>
        private Control BuildColumn10Header() => (Control)ColumnTemplates.BuildDateFilterHeader(null);
        private Control BuildColumn10Cell() => (Control)ColumnTemplates.BuildDateFilterCell(null);
        private Control BuildColumn11Header() => (Control)ColumnTemplates.BuildFromHeader(null);
        private Control BuildColumn11Cell() => (Control)ColumnTemplates.BuildFromCell(null);
        private Control BuildColumn12Header() => (Control)ColumnTemplates.BuildToHeader(null);
        private Control BuildColumn12Cell() => (Control)ColumnTemplates.BuildToCell(null);
        private Control BuildColumn13Header() => (Control)ColumnTemplates.BuildSubFolderHeader(null);
        private Control BuildColumn13Cell() => (Control)ColumnTemplates.BuildSubFolderCell(null);
        private Control BuildColumn14Header() => (Control)ColumnTemplates.BuildIncrementalHeader(null);
        private Control BuildColumn14Cell() => (Control)ColumnTemplates.BuildIncrementalCell(null);
    }
}
