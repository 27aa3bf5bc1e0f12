/*
 * Builds the contact browser's whole visual tree in code as a three-column grid: a folder tree, a
 * searchable contact list, and a details area. Every data binding uses a relative path resolved
 * against the control's DataContext: Nodes, SelectedNode, FilterText, FilteredContacts, IsLoading
 * and SelectedContact. The third column holds two overlapping panes whose visibility depends on
 * whether SelectedContact is null, so only one of them shows at a time. Named controls from the
 * panes go into one NameScope, which is attached and completed only after every pane is built.
 * Tree and list selection changes go to the class's selection handlers.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using RalmeRex.Models;
using RalmeRex.ViewModels;
using System;

namespace RalmeRex.Views;

public partial class ContactView : UserControl
{
    /// <summary>
    /// These fields are assigned inside the pane builders, so they stay null until BuildLayout has
    /// run.
    /// </summary>
    private TreeView ContactsFolderTree;
    private TextBox SearchBox;
    private ListBox ContactListView;

    private void BuildLayout()
    {
        // A single scope is shared by the folder and list panes, so the three named controls can
        // be found by name from this view.
        var nameScope = new NameScope();

        // The Auto column takes the tree's fixed 250 width plus its margins. The rest is split 0.5
        // to 0.48; for example, 980 pixels left over gives about 500 to the list and 480 to the
        // details.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,0.5*,0.48*"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        Content = root;

        root.Children.Add(BuildFolderPane(nameScope));
        root.Children.Add(BuildContactListPane(nameScope));
        // The details pane and the no-selection pane both sit in column 2. Their visibility
        // bindings use opposite null checks on SelectedContact, so one of them covers the other's
        // cell.
        root.Children.Add(BuildDetailsPane());
        root.Children.Add(BuildNoSelectionPane());

        // Attaching and completing the scope happens last, because both builders above must have
        // registered their controls first.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildFolderPane(NameScope nameScope)
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 15,
            Margin = new Thickness(5, 10, 5, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var homeIcon = new PathIcon();
        // A dynamic resource binding, so the icon follows later theme or resource changes, unlike
        // icons read through FindGeometry.
        BindResource(homeIcon, PathIcon.DataProperty, "HomeRegular");
        header.Children.Add(homeIcon);
        header.Children.Add(new TextBlock { Text = "Contacts", FontSize = 18 });

        // The fixed width sets the size of the grid's Auto column.
        ContactsFolderTree = new TreeView
        {
            Name = "ContactsFolderTree",
            Margin = new Thickness(0, 5, 8, 5),
            Width = 250,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            SelectionMode = SelectionMode.Single
        };
        nameScope.Register("ContactsFolderTree", ContactsFolderTree);
        ContactsFolderTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Nodes"));
        // TwoWay mode writes the user's pick back to SelectedNode and also selects in the tree any
        // node the view model assigns.
        ContactsFolderTree.Bind(TreeView.SelectedItemProperty, new Binding("SelectedNode") { Mode = BindingMode.TwoWay });
        ContactsFolderTree.SelectionChanged += TreeView_SelectionChanged;
        // This style is scoped to this tree only. It forces every item to be expanded, so the
        // whole hierarchy shows without clicks.
        ContactsFolderTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, true),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5))
            }
        });
        // The template reads children from each node's own Nodes property, the same path as the
        // root ItemsSource, so nesting works to any depth.
        ContactsFolderTree.ItemTemplate = new TreeDataTemplate
        {
            ItemsSource = new Binding("Nodes"),
            Content = DeferContent(BuildFolderTreeItem)
        };

        var pane = new StackPanel { Spacing = 10, Margin = new Thickness(5) };
        Grid.SetColumn(pane, 0);
        pane.Children.Add(header);
        pane.Children.Add(ContactsFolderTree);
        return pane;
    }

    private Control BuildContactListPane(NameScope nameScope)
    {
        // The brush transition animates any change to BorderBrush over 0.2 seconds instead of
        // switching it instantly.
        var searchBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 10),
            Transitions = new Transitions
            {
                new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromSeconds(0.2) }
            }
        };
        Grid.SetRow(searchBorder, 0);
        BindResource(searchBorder, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");
        BindResource(searchBorder, Border.BackgroundProperty, "SystemControlBackgroundChromeMediumLowBrush");

        // The 40-pixel right padding keeps typed text clear of the search icon, which is drawn
        // over the right end of the box.
        SearchBox = new TextBox
        {
            Name = "SearchBox",
            PlaceholderText = "Search a contact...",
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 40,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(12, 0, 40, 0),
            FontSize = 14
        };
        nameScope.Register("SearchBox", SearchBox);
        // The PropertyChanged trigger pushes every keystroke to FilterText, so the list filters
        // while the user types rather than when the box loses focus.
        SearchBox.Bind(TextBox.TextProperty, new Binding("FilterText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        // FindGeometry reads the resource once at build time, so later resource changes do not
        // reach this icon. A missing key leaves Data null.
        var searchIcon = new PathIcon
        {
            Data = FindGeometry("SearchRegular"),
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 15, 0),
            Opacity = 0.8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(searchIcon, TemplatedControl.ForegroundProperty, "SystemAccentColor");

        // Neither child sets a column, so both land in column 0 and overlap. The right-aligned
        // icon sits on top of the text box, and the Auto column stays empty.
        var searchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        searchGrid.Children.Add(SearchBox);
        searchGrid.Children.Add(searchIcon);
        searchBorder.Child = searchGrid;

        var listHeader = new Border
        {
            Padding = new Thickness(15),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(listHeader, 1);
        BindResource(listHeader, Border.BackgroundProperty, "SystemControlBackgroundChromeMediumLowBrush");
        BindResource(listHeader, Border.BorderBrushProperty, "SystemBaseLowColor");
        // The integer count drives visibility: a count of zero hides the header and any positive
        // count shows it.
        listHeader.Bind(IsVisibleProperty, new Binding("FilteredContacts.Count"));

        var contactsIcon = new PathIcon
        {
            Data = FindGeometry("ContactsRegular"),
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(contactsIcon, TemplatedControl.ForegroundProperty, "SystemAccentColor");

        var headerTitle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(headerTitle, 0);
        headerTitle.Children.Add(contactsIcon);
        headerTitle.Children.Add(new TextBlock
        {
            Text = "Contacts",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.9
        });

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.Children.Add(headerTitle);
        listHeader.Child = headerGrid;

        ContactListView = new ListBox
        {
            Name = "ContactListView",
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        nameScope.Register("ContactListView", ContactListView);
        Grid.SetRow(ContactListView, 2);
        // The list only displays FilteredContacts; the filtering itself follows FilterText in the
        // data context, not anything in this view.
        ContactListView.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredContacts"));
        ContactListView.SelectionChanged += ListBox_SelectionChanged;
        BindResource(ContactListView, TemplatedControl.BackgroundProperty, "ThemeBackgroundBrush");
        // Same rule as the header: an empty collection hides the list, which leaves row 2 to the
        // spinner or the empty state.
        ContactListView.Bind(IsVisibleProperty, new Binding("FilteredContacts.Count"));
        // The base item style's transitions animate opacity, background and border thickness, so
        // the state styles below fade in rather than snap.
        ContactListView.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10, 12, 10)),
                new Setter(Visual.ClipToBoundsProperty, true),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromSeconds(0.2) },
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromSeconds(0.15) },
                    new ThicknessTransition { Property = TemplatedControl.BorderThicknessProperty, Duration = TimeSpan.FromSeconds(0.15) }
                })
            }
        });
        // Styles added later win over earlier ones for the same property. The :selected style
        // therefore beats :pointerover when an item is in both states.
        ContactListView.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightListLowBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumLowBrush"))
            }
        });
        ContactListView.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightListMediumBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5))
            }
        });
        // This combined style keeps the selected look while hovering. It does not set
        // BorderThickness, so the 1.5 thickness from :selected stays in effect.
        ContactListView.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightListMediumBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor"))
            }
        });
        // The template is typed to ContactInfo, so only items of that type are matched by it.
        ContactListView.ItemTemplate = new DataTemplate
        {
            DataType = typeof(ContactInfo),
            Content = DeferContent(BuildContactListItem)
        };

        // ZIndex 100 draws the spinner above the list and the empty state, which share row 2 with
        // it.
        var spinner = new Grid
        {
            Height = 32,
            Width = 32,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            ZIndex = 100
        };
        Grid.SetRow(spinner, 2);
        // Shown while loading with an empty list. The inputs are IsLoading and the negated count,
        // which is true when the count is zero. They are combined by the converter found under
        // that key, resolved once through FindResource, so it must be reachable from this control
        // when the layout is built.
        spinner.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = this.FindResource("AndBooleanMultiConverter") as IMultiValueConverter,
            Bindings = { new Binding("IsLoading"), new Binding("!FilteredContacts.Count") }
        });
        // The full 360-degree circle is the faint track. The 80-degree arc drawn over it is the
        // moving part.
        var spinnerTrack = new Arc { StartAngle = 0, SweepAngle = 360, StrokeThickness = 3 };
        BindResource(spinnerTrack, Shape.StrokeProperty, "SystemControlForegroundBaseLowBrush");
        var spinnerArc = new Arc { StartAngle = 0, SweepAngle = 80, StrokeThickness = 3 };
        // The Spinner class lets any style using that selector target this arc.
        spinnerArc.Classes.Add("Spinner");
        BindResource(spinnerArc, Shape.StrokeProperty, "SystemAccentColor");
        spinner.Children.Add(spinnerTrack);
        spinner.Children.Add(spinnerArc);

        var emptyState = new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(emptyState, 2);
        // The opposite loading input gives the empty state. Tracing a few cases: count 3 shows
        // only the list; count 0 while loading shows only the spinner; count 0 when not loading
        // shows only this message.
        emptyState.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = this.FindResource("AndBooleanMultiConverter") as IMultiValueConverter,
            Bindings = { new Binding("!IsLoading"), new Binding("!FilteredContacts.Count") }
        });
        emptyState.Children.Add(new Image
        {
            Source = LoadImage("empty_folder_image.png"),
            Width = 80,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        emptyState.Children.Add(new TextBlock
        {
            Text = "No contacts found",
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.6,
            FontWeight = FontWeight.Medium
        });
        emptyState.Children.Add(new TextBlock
        {
            Text = "Contacts will appear here when you select a folder",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.4,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 200
        });

        // Search box and header take their natural heights in the two Auto rows. The star row
        // gives the rest to the list and to the spinner and empty state overlaid on it.
        var listGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        listGrid.Children.Add(searchBorder);
        listGrid.Children.Add(listHeader);
        listGrid.Children.Add(ContactListView);
        listGrid.Children.Add(spinner);
        listGrid.Children.Add(emptyState);

        var pane = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(5),
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            Child = listGrid
        };
        Grid.SetColumn(pane, 1);
        BindResource(pane, Border.BackgroundProperty, "SystemControlBackgroundAltHighBrush");
        BindResource(pane, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");
        return pane;
    }

    private Control BuildDetailsPane()
    {
        // The initials are always white because they sit on the contact's own color, not on a
        // theme brush.
        var initials = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            FontSize = 32,
            FontWeight = FontWeight.SemiBold
        };
        initials.Bind(TextBlock.TextProperty, new Binding("SelectedContact.Initials"));

        // A corner radius of half the 80-pixel size turns the square border into a circle.
        var avatar = new Border
        {
            Width = 80,
            Height = 80,
            CornerRadius = new CornerRadius(40),
            VerticalAlignment = VerticalAlignment.Center,
            Child = initials
        };
        Grid.SetColumn(avatar, 0);
        // The avatar background comes from the contact's RandomColor value through the binding's
        // conversion to the Background property.
        avatar.Bind(Border.BackgroundProperty, new Binding("SelectedContact.RandomColor"));

        var displayName = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        // The tooltip repeats the full name, which the single-line ellipsis trimming may cut
        // short.
        displayName.Bind(ToolTip.TipProperty, new Binding("SelectedContact.FullName"));
        displayName.Bind(TextBlock.TextProperty, new Binding("SelectedContact.FullName"));

        var phone = new TextBlock
        {
            FontSize = 13,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        phone.Bind(TextBlock.TextProperty, new Binding("SelectedContact.Mobile"));

        var phoneLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        phoneLine.Children.Add(new PathIcon { Data = FindGeometry("PhoneRegular"), Width = 14, Opacity = 0.7 });
        phoneLine.Children.Add(phone);

        var nameStack = new StackPanel
        {
            Margin = new Thickness(16, 0, 0, 0),
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameStack, 1);
        nameStack.Children.Add(displayName);
        nameStack.Children.Add(phoneLine);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0)
        };
        headerGrid.Children.Add(avatar);
        headerGrid.Children.Add(nameStack);

        var header = new Border
        {
            Padding = new Thickness(20, 16, 20, 16),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent,
            Child = headerGrid
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");

        var leftColumn = new StackPanel { Spacing = 16 };
        Grid.SetColumn(leftColumn, 0);
        // The arguments are the SelectedContact property path, the icon resource key, the visible
        // label, and whether long values are trimmed with an ellipsis.
        leftColumn.Children.Add(BuildDetailField("Company", "BuildingRegular", "Company", false));
        leftColumn.Children.Add(BuildDetailField("Home", "PhoneRegular", "Home", false));
        leftColumn.Children.Add(BuildDetailField("Business", "PhoneRegular", "Business", false));
        leftColumn.Children.Add(BuildDetailField("Mobile", "PhoneRegular", "Mobile", false));

        var rightColumn = new StackPanel { Spacing = 16 };
        Grid.SetColumn(rightColumn, 1);
        rightColumn.Children.Add(BuildDetailField("Title", "BriefcaseRegular", "Title", false));
        // Email and the two home page fields are trimmed because single long values would
        // otherwise run past the column.
        rightColumn.Children.Add(BuildDetailField("Email", "MailRegular", "Email", true));
        rightColumn.Children.Add(BuildDetailField("PersonalHomePage", "GlobeRegular", "Personal Home Page", true));
        rightColumn.Children.Add(BuildDetailField("BusinessHomePage", "GlobeRegular", "Business Home Page", true));

        // Two equal star columns split the card's width evenly between the left and right field
        // stacks.
        var fieldsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        fieldsGrid.Children.Add(leftColumn);
        fieldsGrid.Children.Add(rightColumn);

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
            Child = fieldsGrid
        };
        BindResource(card, Border.BackgroundProperty, "SystemControlBackgroundChromeMediumLowBrush");
        BindResource(card, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16), Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = "Contact information",
            FontSize = 16,
            Opacity = 0.8,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 4, 0, 8)
        });
        body.Children.Add(card);

        var bodyScroller = new ScrollViewer { Content = body };
        Grid.SetRow(bodyScroller, 1);

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(0)
        };
        layout.Children.Add(header);
        layout.Children.Add(bodyScroller);

        var pane = new Border
        {
            Margin = new Thickness(5),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = layout }
        };
        Grid.SetColumn(pane, 2);
        BindResource(pane, Border.BackgroundProperty, "SystemControlBackgroundAltHighBrush");
        BindResource(pane, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");
        // Shown when a contact is selected, through the resource converter under that key. Its
        // counterpart in BuildNoSelectionPane uses IsNullConverter for the opposite case.
        pane.Bind(IsVisibleProperty, new Binding("SelectedContact")
        {
            Converter = this.FindResource("IsNotNullConverter") as IValueConverter
        });
        return pane;
    }

    /// <summary>
    /// Builds one label-and-value block bound to a property of SelectedContact. For example,
    /// ("Email", "MailRegular", "Email", true) binds both the value text and the block's visibility
    /// to "SelectedContact.Email".
    /// </summary>
    private Control BuildDetailField(string property, string iconKey, string label, bool trimValue)
    {
        // The same path feeds both the value text and the visibility check, so they always refer
        // to the same property.
        var path = "SelectedContact." + property;

        var labelLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        labelLine.Children.Add(new PathIcon
        {
            Data = FindGeometry(iconKey),
            Width = 14,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center
        });
        labelLine.Children.Add(new TextBlock
        {
            Text = label,
            Opacity = 0.7,
            FontSize = 12,
            FontWeight = FontWeight.Medium
        });

        var value = new TextBlock { FontSize = 14, Margin = new Thickness(22, 0, 0, 0) };
        // Without trimming, a value too long for the column is cut off at the edge with no
        // ellipsis.
        if (trimValue)
        {
            value.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        value.Bind(TextBlock.TextProperty, new Binding(path));

        var field = new StackPanel { Spacing = 4 };
        // IsNotNull only tests for null: a null value hides the whole field, while an empty string
        // keeps the label showing above a blank value.
        field.Bind(IsVisibleProperty, new Binding(path) { Converter = ObjectConverters.IsNotNull });
        field.Children.Add(labelLine);
        field.Children.Add(value);
        return field;
    }

    /// <summary>
    /// A placeholder that fills column 2 while SelectedContact is null, so the details column is
    /// never empty.
    /// </summary>
    private Control BuildNoSelectionPane()
    {
        var content = new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        content.Children.Add(new Image
        {
            Source = LoadImage("open_file_image.png"),
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "Select a contact to view details",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.6,
            FontWeight = FontWeight.Medium
        });

        var pane = new Border
        {
            Margin = new Thickness(5),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = content
        };
        Grid.SetColumn(pane, 2);
        BindResource(pane, Border.BackgroundProperty, "SystemControlBackgroundAltHighBrush");
        BindResource(pane, Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush");
        // The IsNullConverter resource is the mirror of the details pane's IsNotNullConverter,
        // which keeps the two panes from showing together.
        pane.Bind(IsVisibleProperty, new Binding("SelectedContact")
        {
            Converter = this.FindResource("IsNullConverter") as IValueConverter
        });
        return pane;
    }

    /// <summary>
    /// Binds through a dynamic resource, so the value is looked up again when themes or resource
    /// dictionaries change.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The "as" cast returns null both when the key is missing and when the resource is not a
    /// Geometry.
    /// </summary>
    private Geometry FindGeometry(string key) => this.FindResource(key) as Geometry;

    /// <summary>
    /// Opens the named file from the application's embedded assets under Assets/Images and decodes
    /// a new bitmap on each call. AssetLoader.Open throws if the asset is missing.
    /// </summary>
    private static Bitmap LoadImage(string fileName) =>
        new Bitmap(AssetLoader.Open(new Uri("avares://NordeLix OLM to Office 365 Migration Tool/Assets/Images/" + fileName)));

    /// <summary>
    /// Adapts a builder to the content delegate that templates expect. Each time a template is
    /// applied, it builds a new control tree wrapped with its own fresh NameScope, so names inside
    /// item templates cannot collide with this view's scope.
    /// </summary>
    private static Func<IServiceProvider, object> DeferContent(Func<IServiceProvider, Control> build) =>
        provider => new TemplateResult<Control>(build(provider), new NameScope());
}
