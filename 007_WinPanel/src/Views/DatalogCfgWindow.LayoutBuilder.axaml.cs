/*
 * Builds the datalog configuration window's whole control tree in code, inside a three-row grid:
 * the menu bar, a thin progress bar, and a content area split between a browse tree and
 * configuration tabs. Almost every command, enabled flag, item list and selection is bound by path
 * to the window's data context. Paths that start with "#" bind instead to another element
 * registered under that name in one shared name scope. The tab context menu uses these "#"
 * bindings to mirror named main-menu items, so header text, enabled state, command and shortcut
 * are defined once. Item templates are built on demand through DeferTemplate, and the name scope
 * is attached to the window and completed only after every named element is registered.
 */
namespace WinPanel.Views
{
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Input;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.Templates;
    using global::Avalonia.Media.Imaging;
    using global::Avalonia.Platform;
    using global::Avalonia.Styling;

    public partial class DatalogCfgWindow : global::Avalonia.Controls.Window
    {
        private static Uri AssetUri(string path)
        {
            return new Uri("avares://WinPanel" + path);
        }

        /// <summary>
        /// Opens the embedded asset through AssetLoader and decodes it into a new Bitmap on every
        /// call, so a file loaded twice becomes two separate bitmaps.
        /// </summary>
        private static Bitmap LoadBitmap(string path)
        {
            return new Bitmap(AssetLoader.Open(AssetUri(path)));
        }

        /// <summary>
        /// Turns a build function into the factory shape a template's Content expects. The factory
        /// ignores the provider it is given and passes the one captured here. On each call it
        /// builds a fresh control and pairs it with its own NameScope, so names inside one template
        /// instance stay apart from the window's scope and from other instances. The cast throws
        /// InvalidCastException if build returns something that is not a Control.
        /// </summary>
        private static Func<IServiceProvider?, object?> DeferTemplate(Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
        {
            return _ => new TemplateResult<Control>((Control)build(serviceProvider), new NameScope());
        }

        /// <summary>
        /// Fills an already constructed window. The local name scope below is shared by every named
        /// element and every binding created in this method.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, DatalogCfgWindow window)
        {
            // Bindings hold this scope only through a WeakReference, so it is kept alive by the
            // SetNameScope call at the end of the method.
            var nameScope = new NameScope();

            // element.Name must be set before this call. The "#name" binding paths further down
            // find elements only by the name registered here.
            void Register(StyledElement element) => nameScope.Register(element.Name!, element);
            // Creates default-mode bindings. Paths without "#" resolve against the inherited
            // DataContext, while "#name.Property" paths resolve through nameScope, which is why
            // every binding carries it.
            void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
                target.Bind(property, new Binding(path) { NameScope = new WeakReference<INameScope?>(nameScope) });

            // The icon is read from the embedded assets while the layout is built, so a missing
            // asset makes AssetLoader.Open throw here.
            window.Icon = new WindowIcon(AssetLoader.Open(AssetUri("/Assets/datalog.ico")));
            window.Title = "Datalog configuration";
            window.Width = 1120d;
            window.Height = 640d;
            // Only the height has a lower bound; horizontal minimums come from the content
            // columns' MinWidth values further down.
            window.MinHeight = 240d;
            window.Padding = new Thickness(1d, 1d, 1d, 1d);

            // Row 0 holds the menu and row 1 the progress bar, both sized to their content; row 2
            // takes all remaining height for the tree and tabs.
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            window.Content = rootGrid;

            // Main menu
            var menu = new Menu();
            rootGrid.Children.Add(menu);
            Grid.SetRow(menu, 0);
            // A dynamic resource rather than a fixed brush, so the background follows any later
            // change to the "Background2" resource.
            menu.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Background2"));
            menu.Padding = new Thickness(0d, 10d, 0d, 10d);

            // File menu
            var fileMenu = new MenuItem { Header = "_File" };
            // The underscore in a header marks its access key, so Alt+F opens this menu; the same
            // marker in "Save_As..." puts the key on A.
            menu.Items.Add(fileMenu);

            var showWinPanelItem = new MenuItem { Header = "Show WinPanel" };
            fileMenu.Items.Add(showWinPanelItem);
            BindTo(showWinPanelItem, MenuItem.CommandProperty, "ShowWinPanelCommand");
            // InputGesture only shows the shortcut text beside the header; unlike MenuItem.HotKey,
            // it does not register the key by itself.
            showWinPanelItem.InputGesture = KeyGesture.Parse("Ctrl+W");
            showWinPanelItem.Icon = new Image { Source = LoadBitmap("/Assets/winpanel.ico") };

            var showTunableItem = new MenuItem { Header = "Show tunable list window" };
            fileMenu.Items.Add(showTunableItem);
            BindTo(showTunableItem, MenuItem.CommandProperty, "ShowTunableWindowCommand");
            showTunableItem.InputGesture = KeyGesture.Parse("Ctrl+T");
            showTunableItem.Icon = new Image { Source = LoadBitmap("/Assets/tunables.ico") };

            fileMenu.Items.Add(new Separator());

            var newItem = new MenuItem { Header = "New" };
            fileMenu.Items.Add(newItem);
            BindTo(newItem, MenuItem.CommandProperty, "NewCommand");
            newItem.InputGesture = KeyGesture.Parse("Ctrl+N");

            var openItem = new MenuItem { Header = "Open..." };
            fileMenu.Items.Add(openItem);
            BindTo(openItem, MenuItem.CommandProperty, "OpenCommand");
            openItem.InputGesture = KeyGesture.Parse("Ctrl+O");

            var recentItem = new MenuItem { Header = "Recent" };
            fileMenu.Items.Add(recentItem);
            // All three recent-list submenus carry the "recentFiles" class, so a single style
            // selector reaches each of them.
            recentItem.Classes.Add("recentFiles");
            BindTo(recentItem, ItemsControl.ItemsSourceProperty, "RecentFiles");
            // The count is bound straight to IsEnabled, relying on the binding converting zero to
            // false, so an empty list greys out the submenu.
            BindTo(recentItem, InputElement.IsEnabledProperty, "RecentFiles.Count");
            BindTo(recentItem, MenuItem.CommandProperty, "OpenRecentCommand");

            fileMenu.Items.Add(new Separator());

            // Named and registered because the tab context menu copies its header, enabled state,
            // command and shortcut through "#saveMenuItem" bindings; renaming it breaks those
            // bindings with no compile error.
            var saveMenuItem = new MenuItem { Name = "saveMenuItem" };
            fileMenu.Items.Add(saveMenuItem);
            Register(saveMenuItem);
            saveMenuItem.Header = "Save...";
            // Save, Save As and Find are available only while IsTabSelected is true.
            BindTo(saveMenuItem, InputElement.IsEnabledProperty, "IsTabSelected");
            BindTo(saveMenuItem, MenuItem.CommandProperty, "SaveCommand");
            saveMenuItem.InputGesture = KeyGesture.Parse("Ctrl+S");

            var saveAsMenuItem = new MenuItem { Name = "saveAsMenuItem" };
            fileMenu.Items.Add(saveAsMenuItem);
            Register(saveAsMenuItem);
            saveAsMenuItem.Header = "Save_As...";
            BindTo(saveAsMenuItem, InputElement.IsEnabledProperty, "IsTabSelected");
            BindTo(saveAsMenuItem, MenuItem.CommandProperty, "SaveAsCommand");

            fileMenu.Items.Add(new Separator());

            var openSidItem = new MenuItem { Header = "Open Sid-file..." };
            fileMenu.Items.Add(openSidItem);
            BindTo(openSidItem, MenuItem.CommandProperty, "OpenSidFileCommand");

            var openCurrentSidItem = new MenuItem { Header = "Open Sid-file for currently connected control" };
            fileMenu.Items.Add(openCurrentSidItem);
            // Has its own enabled flag, while the plain "Open Sid-file..." item above has no
            // IsEnabled binding.
            BindTo(openCurrentSidItem, InputElement.IsEnabledProperty, "CanOpenCurrentControlSidFile");
            BindTo(openCurrentSidItem, MenuItem.CommandProperty, "OpenCurrentControlSidFileCommand");

            var recentSidItem = new MenuItem { Header = "Recent Sid-files" };
            fileMenu.Items.Add(recentSidItem);
            recentSidItem.Classes.Add("recentFiles");
            BindTo(recentSidItem, ItemsControl.ItemsSourceProperty, "RecentSidFiles");
            BindTo(recentSidItem, InputElement.IsEnabledProperty, "RecentSidFiles.Count");
            BindTo(recentSidItem, MenuItem.CommandProperty, "OpenRecentSidFileCommand");

            fileMenu.Items.Add(new Separator());

            // Both this item and its icon image are registered, so the tab context menu can reuse
            // the item's settings and the image's Source.
            var moveTabLeftMenuItem = new MenuItem { Name = "moveTabLeftMenuItem" };
            fileMenu.Items.Add(moveTabLeftMenuItem);
            Register(moveTabLeftMenuItem);
            moveTabLeftMenuItem.Header = "Move Left";
            BindTo(moveTabLeftMenuItem, InputElement.IsEnabledProperty, "CanMoveTabLeft");
            BindTo(moveTabLeftMenuItem, MenuItem.CommandProperty, "MoveTabLeftCommand");
            // The image gets its own name because the tab menu binds to "#moveLeftImage.Source",
            // which shares this bitmap instead of loading the file again.
            var moveLeftImage = new Image { Name = "moveLeftImage" };
            moveTabLeftMenuItem.Icon = moveLeftImage;
            Register(moveLeftImage);
            moveLeftImage.Source = LoadBitmap("/Assets/arrowLeft.png");

            var moveTabRightMenuItem = new MenuItem { Name = "moveTabRightMenuItem" };
            fileMenu.Items.Add(moveTabRightMenuItem);
            Register(moveTabRightMenuItem);
            moveTabRightMenuItem.Header = "Move Right";
            BindTo(moveTabRightMenuItem, InputElement.IsEnabledProperty, "CanMoveTabRight");
            BindTo(moveTabRightMenuItem, MenuItem.CommandProperty, "MoveTabRightCommand");
            var moveRightImage = new Image { Name = "moveRightImage" };
            moveTabRightMenuItem.Icon = moveRightImage;
            Register(moveRightImage);
            moveRightImage.Source = LoadBitmap("/Assets/arrowRight.png");

            fileMenu.Items.Add(new Separator());

            // Close selected and Close non-selected share the CanCloseCfg flag; the tab context
            // menu mirrors both under different headers.
            var closeSelectedMenuItem = new MenuItem { Name = "closeSelectedMenuItem" };
            fileMenu.Items.Add(closeSelectedMenuItem);
            Register(closeSelectedMenuItem);
            closeSelectedMenuItem.Header = "Close selected...";
            BindTo(closeSelectedMenuItem, InputElement.IsEnabledProperty, "CanCloseCfg");
            BindTo(closeSelectedMenuItem, MenuItem.CommandProperty, "CloseSelectedCfgCommand");

            var closeNonSelectedMenuItem = new MenuItem { Name = "closeNonSelectedMenuItem" };
            fileMenu.Items.Add(closeNonSelectedMenuItem);
            Register(closeNonSelectedMenuItem);
            closeNonSelectedMenuItem.Header = "Close non-selected...";
            BindTo(closeNonSelectedMenuItem, InputElement.IsEnabledProperty, "CanCloseCfg");
            BindTo(closeNonSelectedMenuItem, MenuItem.CommandProperty, "CloseNonSelectedCfgCommand");

            var closeWindowItem = new MenuItem { Header = "Close Window" };
            fileMenu.Items.Add(closeWindowItem);
            BindTo(closeWindowItem, MenuItem.CommandProperty, "CloseWindowCommand");
            closeWindowItem.InputGesture = KeyGesture.Parse("Alt+F4");

            // Edit menu
            var editMenu = new MenuItem { Header = "_Edit" };
            menu.Items.Add(editMenu);

            var insertRowMenuItem = new MenuItem { Name = "insertRowMenuItem" };
            editMenu.Items.Add(insertRowMenuItem);
            Register(insertRowMenuItem);
            insertRowMenuItem.Header = "Insert row";
            // This item has no IsEnabled binding, so only the command's own state can disable it.
            BindTo(insertRowMenuItem, MenuItem.CommandProperty, "InsertRowCommand");
            insertRowMenuItem.InputGesture = KeyGesture.Parse("Ctrl+I");

            var commentOutMenuItem = new MenuItem { Name = "commentOutMenuItem" };
            editMenu.Items.Add(commentOutMenuItem);
            Register(commentOutMenuItem);
            commentOutMenuItem.Header = "Comment out";
            BindTo(commentOutMenuItem, InputElement.IsEnabledProperty, "CanCommentOut");
            BindTo(commentOutMenuItem, MenuItem.CommandProperty, "CommentOutCommand");
            commentOutMenuItem.InputGesture = KeyGesture.Parse("Ctrl+K");

            var uncommentMenuItem = new MenuItem { Name = "uncommentMenuItem" };
            editMenu.Items.Add(uncommentMenuItem);
            Register(uncommentMenuItem);
            uncommentMenuItem.Header = "Uncomment";
            BindTo(uncommentMenuItem, InputElement.IsEnabledProperty, "CanUncomment");
            BindTo(uncommentMenuItem, MenuItem.CommandProperty, "UncommentCommand");
            uncommentMenuItem.InputGesture = KeyGesture.Parse("Ctrl+L");

            editMenu.Items.Add(new Separator());

            var cutMenuItem = new MenuItem { Name = "cutMenuItem" };
            editMenu.Items.Add(cutMenuItem);
            Register(cutMenuItem);
            cutMenuItem.Header = "Cut";
            // Cut is gated by CanDelete, not by a copy flag, so it is available exactly when
            // Delete is.
            BindTo(cutMenuItem, InputElement.IsEnabledProperty, "CanDelete");
            BindTo(cutMenuItem, MenuItem.CommandProperty, "CutCommand");
            cutMenuItem.InputGesture = KeyGesture.Parse("Ctrl+X");

            var copyMenuItem = new MenuItem { Name = "copyMenuItem" };
            editMenu.Items.Add(copyMenuItem);
            Register(copyMenuItem);
            copyMenuItem.Header = "Copy";
            // Copy, Unselect and Scroll to current all depend on IsParameterSelected.
            BindTo(copyMenuItem, InputElement.IsEnabledProperty, "IsParameterSelected");
            BindTo(copyMenuItem, MenuItem.CommandProperty, "CopyCommand");
            copyMenuItem.InputGesture = KeyGesture.Parse("Ctrl+C");

            var pasteMenuItem = new MenuItem { Name = "pasteMenuItem" };
            editMenu.Items.Add(pasteMenuItem);
            Register(pasteMenuItem);
            pasteMenuItem.Header = "Paste";
            BindTo(pasteMenuItem, InputElement.IsEnabledProperty, "CanPaste");
            BindTo(pasteMenuItem, MenuItem.CommandProperty, "PasteCommand");
            pasteMenuItem.InputGesture = KeyGesture.Parse("Ctrl+V");

            var deleteMenuItem = new MenuItem { Name = "deleteMenuItem" };
            editMenu.Items.Add(deleteMenuItem);
            Register(deleteMenuItem);
            deleteMenuItem.Header = "Delete";
            BindTo(deleteMenuItem, InputElement.IsEnabledProperty, "CanDelete");
            BindTo(deleteMenuItem, MenuItem.CommandProperty, "DeleteCommand");
            deleteMenuItem.InputGesture = KeyGesture.Parse("Delete");

            editMenu.Items.Add(new Separator());

            var findMenuItem = new MenuItem { Name = "findMenuItem" };
            editMenu.Items.Add(findMenuItem);
            Register(findMenuItem);
            findMenuItem.Header = "Find...";
            BindTo(findMenuItem, InputElement.IsEnabledProperty, "IsTabSelected");
            BindTo(findMenuItem, MenuItem.CommandProperty, "FindCommand");
            findMenuItem.InputGesture = KeyGesture.Parse("Ctrl+F");

            editMenu.Items.Add(new Separator());

            var moveUpMenuItem = new MenuItem { Name = "moveUpMenuItem" };
            editMenu.Items.Add(moveUpMenuItem);
            Register(moveUpMenuItem);
            moveUpMenuItem.Header = "Move Up";
            BindTo(moveUpMenuItem, InputElement.IsEnabledProperty, "CanMoveUp");
            BindTo(moveUpMenuItem, MenuItem.CommandProperty, "MoveUpCommand");
            moveUpMenuItem.InputGesture = KeyGesture.Parse("Ctrl+Up");
            var moveUpImage = new Image { Name = "moveUpImage" };
            moveUpMenuItem.Icon = moveUpImage;
            Register(moveUpImage);
            moveUpImage.Source = LoadBitmap("/Assets/arrowUp.png");

            var moveDownMenuItem = new MenuItem { Name = "moveDownMenuItem" };
            editMenu.Items.Add(moveDownMenuItem);
            Register(moveDownMenuItem);
            moveDownMenuItem.Header = "Move Down";
            BindTo(moveDownMenuItem, InputElement.IsEnabledProperty, "CanMoveDown");
            BindTo(moveDownMenuItem, MenuItem.CommandProperty, "MoveDownCommand");
            moveDownMenuItem.InputGesture = KeyGesture.Parse("Ctrl+Down");
            var moveDownImage = new Image { Name = "moveDownImage" };
            moveDownMenuItem.Icon = moveDownImage;
            Register(moveDownImage);
            moveDownImage.Source = LoadBitmap("/Assets/arrowDown.png");

            editMenu.Items.Add(new Separator());

            var unsortMenuItem = new MenuItem { Name = "unsortMenuItem" };
            editMenu.Items.Add(unsortMenuItem);
            Register(unsortMenuItem);
            unsortMenuItem.Header = "Unsort";
            // Unsort and Capture Sort order have separate enabled flags, and only Unsort shows a
            // shortcut.
            BindTo(unsortMenuItem, InputElement.IsEnabledProperty, "CanUnsort");
            BindTo(unsortMenuItem, MenuItem.CommandProperty, "UnsortCommand");
            unsortMenuItem.InputGesture = KeyGesture.Parse("Ctrl+U");

            var captureSortMenuItem = new MenuItem { Name = "captureSortMenuItem" };
            editMenu.Items.Add(captureSortMenuItem);
            Register(captureSortMenuItem);
            captureSortMenuItem.Header = "Capture Sort order";
            BindTo(captureSortMenuItem, InputElement.IsEnabledProperty, "CanCaptureSort");
            BindTo(captureSortMenuItem, MenuItem.CommandProperty, "CaptureSortCommand");

            editMenu.Items.Add(new Separator());

            var selectAllMenuItem = new MenuItem { Name = "selectAllMenuItem" };
            editMenu.Items.Add(selectAllMenuItem);
            Register(selectAllMenuItem);
            selectAllMenuItem.Header = "Select All";
            // Gated by HasParameter rather than by a selection, unlike Unselect below.
            BindTo(selectAllMenuItem, InputElement.IsEnabledProperty, "HasParameter");
            BindTo(selectAllMenuItem, MenuItem.CommandProperty, "SelectAllCommand");
            selectAllMenuItem.InputGesture = KeyGesture.Parse("Ctrl+A");

            var unselectMenuItem = new MenuItem { Name = "unselectMenuItem" };
            editMenu.Items.Add(unselectMenuItem);
            Register(unselectMenuItem);
            unselectMenuItem.Header = "Unselect";
            BindTo(unselectMenuItem, InputElement.IsEnabledProperty, "IsParameterSelected");
            BindTo(unselectMenuItem, MenuItem.CommandProperty, "UnselectCommand");
            unselectMenuItem.InputGesture = KeyGesture.Parse("Escape");

            // Named so that the tab context menu can mirror its header, enabled state, command and
            // shortcut.
            var scrollToCurrentMenuItem = new MenuItem { Name = "scrollToCurrentMenuItem" };
            editMenu.Items.Add(scrollToCurrentMenuItem);
            Register(scrollToCurrentMenuItem);
            scrollToCurrentMenuItem.Header = "Scroll to current";
            BindTo(scrollToCurrentMenuItem, InputElement.IsEnabledProperty, "IsParameterSelected");
            BindTo(scrollToCurrentMenuItem, MenuItem.CommandProperty, "ScrollToCurrentCommand");
            scrollToCurrentMenuItem.InputGesture = KeyGesture.Parse("Shift+Home");

            // Check menu
            var checkMenu = new MenuItem { Header = "_Check" };
            menu.Items.Add(checkMenu);

            var checkSidMenuItem = new MenuItem { Name = "checkSidMenuItem" };
            checkMenu.Items.Add(checkSidMenuItem);
            Register(checkSidMenuItem);
            checkSidMenuItem.Header = "Check Detail names against Sid-file ";
            // Keeps the menu open after a click, so the new checkbox state shows at once; the tab
            // context menu copies this flag as well.
            checkSidMenuItem.StaysOpenOnClick = true;
            BindTo(checkSidMenuItem, InputElement.IsEnabledProperty, "CanCheckSid");
            BindTo(checkSidMenuItem, MenuItem.CommandProperty, "ToggleCheckSidCommand");
            // The icon is a Panel that stacks a checked and an unchecked image in the same cell.
            // The two bindings below make exactly one of them visible, imitating a checkbox driven
            // by CheckSidSelected.
            var checkSidIcon = new Panel();
            checkSidMenuItem.Icon = checkSidIcon;
            var checkedImage = new Image { Source = LoadBitmap("/Assets/checkBoxChecked.bmp") };
            checkSidIcon.Children.Add(checkedImage);
            BindTo(checkedImage, Visual.IsVisibleProperty, "CheckSidSelected");
            var uncheckedImage = new Image { Source = LoadBitmap("/Assets/checkBox.bmp") };
            checkSidIcon.Children.Add(uncheckedImage);
            // The "!" prefix negates the bound value, so this image shows when CheckSidSelected is
            // false.
            BindTo(uncheckedImage, Visual.IsVisibleProperty, "!CheckSidSelected");

            // Progress bar
            var progressBar = new ProgressBar();
            rootGrid.Children.Add(progressBar);
            Grid.SetRow(progressBar, 1);
            progressBar.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Background3"));
            // The small minimum height keeps the bar a thin strip in its Auto row, since no
            // progress text gives it height.
            progressBar.MinHeight = 4d;
            progressBar.ShowProgressText = false;
            progressBar.Minimum = 0d;
            // With a 0 to 100 range, PercentProgress is read directly as a percentage: a value of
            // 25 fills a quarter of the bar.
            progressBar.Maximum = 100d;
            BindTo(progressBar, RangeBase.ValueProperty, "PercentProgress");

            // Content area
            var contentGrid = new Grid();
            rootGrid.Children.Add(contentGrid);
            Grid.SetRow(contentGrid, 2);
            // Column 0 holds the tree; it sizes to content but never goes below 200. Column 1 is a
            // fixed 4-pixel track for the splitter, and column 2 gives the tabs the rest, at least
            // 160. Example: in the 1120-wide window with 1 pixel of padding on each side, a tree
            // wanting 300 leaves 1118 - 300 - 4 = 814 for the tabs.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 200d });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4d, GridUnitType.Pixel) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MinWidth = 160d });

            // Browse tree
            var treeView = new TreeView { Name = "TreeView" };
            contentGrid.Children.Add(treeView);
            Register(treeView);
            Grid.SetColumn(treeView, 0);
            // The tree's MinWidth of 80 is below the column's 200, so the column minimum is the
            // one that takes effect.
            treeView.MinWidth = 80d;
            BindTo(treeView, ItemsControl.ItemsSourceProperty, "BrowseTree");
            // Two-way, so selecting a node updates SelectedBrowseTreeNode, and setting that
            // property moves the tree selection.
            treeView.Bind(TreeView.SelectedItemProperty, new Binding("SelectedBrowseTreeNode")
            {
                Mode = BindingMode.TwoWay,
                NameScope = new WeakReference<INameScope?>(nameScope),
            });
            treeView.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            treeView.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Background3"));

            // The tree's own context menu binds the same view-model commands as the File menu's
            // Sid-file entries directly, not through "#" names.
            var treeContextMenu = new ContextMenu();
            treeView.ContextMenu = treeContextMenu;
            treeContextMenu.CornerRadius = new CornerRadius(5d, 5d, 5d, 5d);

            var treeOpenSidItem = new MenuItem { Header = "Open Sid-file..." };
            treeContextMenu.Items.Add(treeOpenSidItem);
            BindTo(treeOpenSidItem, MenuItem.CommandProperty, "OpenSidFileCommand");

            var treeOpenCurrentSidItem = new MenuItem { Header = "Open Sid-file for currently connected control" };
            treeContextMenu.Items.Add(treeOpenCurrentSidItem);
            BindTo(treeOpenCurrentSidItem, InputElement.IsEnabledProperty, "CanOpenCurrentControlSidFile");
            BindTo(treeOpenCurrentSidItem, MenuItem.CommandProperty, "OpenCurrentControlSidFileCommand");

            var treeRecentItem = new MenuItem { Header = "_Recent" };
            treeContextMenu.Items.Add(treeRecentItem);
            treeRecentItem.Classes.Add("recentFiles");
            BindTo(treeRecentItem, ItemsControl.ItemsSourceProperty, "RecentSidFiles");
            BindTo(treeRecentItem, InputElement.IsEnabledProperty, "RecentSidFiles.Count");
            BindTo(treeRecentItem, MenuItem.CommandProperty, "OpenRecentSidFileCommand");

            // The separator and "Add to configuration" appear only while a leaf or branch node is
            // selected; the *_NAME entry further down needs a branch node.
            var treeSeparator = new Separator();
            treeContextMenu.Items.Add(treeSeparator);
            BindTo(treeSeparator, Visual.IsVisibleProperty, "IsLeafOrBranchNodeSelected");

            var addToCfgItem = new MenuItem { Header = "Add to configuration" };
            treeContextMenu.Items.Add(addToCfgItem);
            BindTo(addToCfgItem, Visual.IsVisibleProperty, "IsLeafOrBranchNodeSelected");
            BindTo(addToCfgItem, InputElement.IsEnabledProperty, "CanAddToCfg");
            BindTo(addToCfgItem, MenuItem.CommandProperty, "AddParametersCommand");
            addToCfgItem.InputGesture = KeyGesture.Parse("Enter");

            var addNamesToCfgItem = new MenuItem { Header = "Add all *_NAME-items to configuration" };
            treeContextMenu.Items.Add(addNamesToCfgItem);
            BindTo(addNamesToCfgItem, Visual.IsVisibleProperty, "IsBranchNodeSelected");
            BindTo(addNamesToCfgItem, InputElement.IsEnabledProperty, "CanAddNamesToCfg");
            BindTo(addNamesToCfgItem, MenuItem.CommandProperty, "AddNameParametersCommand");

            // An item-container theme based on the existing TreeViewItem theme, found by its type
            // key. This keeps the default look and adds only the setter below.
            var treeItemTheme = new ControlTheme(typeof(TreeViewItem))
            {
                BasedOn = (ControlTheme?)window.FindResource(typeof(TreeViewItem)),
            };
            // The setter's binding is evaluated on each container, whose DataContext is its node,
            // so each container's expansion is tied to its own node's IsExpanded.
            treeItemTheme.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded")));
            treeView.ItemContainerTheme = treeItemTheme;

            // Each node's children come from its ChildNodes property, and its visual is built by
            // XamlClosure_2.Build_1 through DeferTemplate whenever a container needs one.
            treeView.ItemTemplate = new TreeDataTemplate
            {
                ItemsSource = new Binding("ChildNodes"),
                Content = DeferTemplate(XamlClosure_2.Build_1, serviceProvider),
            };

            // Splitter
            var splitter = new GridSplitter();
            contentGrid.Children.Add(splitter);
            Grid.SetColumn(splitter, 1);
            splitter.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Background3"));
            // Resizes columns, so dragging it trades width between the tree column and the tab
            // column within their minimum widths.
            splitter.ResizeDirection = GridResizeDirection.Columns;

            // Configuration tabs
            var tabControl = new TabControl { Name = "TabControl" };
            contentGrid.Children.Add(tabControl);
            // Registered under "TabControl", as the tree is under "TreeView", so both can be found
            // by name once the scope is attached to the window.
            Register(tabControl);
            Grid.SetColumn(tabControl, 2);
            BindTo(tabControl, ItemsControl.ItemsSourceProperty, "CfgViewModels");
            // Two-way, like the tree selection: switching tabs sets SelectedCfgViewModel, and
            // setting that property switches tabs.
            tabControl.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCfgViewModel")
            {
                Mode = BindingMode.TwoWay,
                NameScope = new WeakReference<INameScope?>(nameScope),
            });
            tabControl.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            tabControl.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Background3"));

            // Most entries here take their header and other settings from named main-menu items
            // through "#name.Property" bindings, so changes to those items carry over here; the
            // two close entries keep headers of their own.
            var tabContextMenu = new ContextMenu();
            tabControl.ContextMenu = tabContextMenu;

            var tabSaveItem = new MenuItem();
            tabContextMenu.Items.Add(tabSaveItem);
            // MenuItem's Header is the property declared on HeaderedSelectingItemsControl, so this
            // binds the ordinary header.
            BindTo(tabSaveItem, HeaderedSelectingItemsControl.HeaderProperty, "#saveMenuItem.Header");
            BindTo(tabSaveItem, InputElement.IsEnabledProperty, "#saveMenuItem.IsEnabled");
            BindTo(tabSaveItem, MenuItem.CommandProperty, "#saveMenuItem.Command");
            BindTo(tabSaveItem, MenuItem.InputGestureProperty, "#saveMenuItem.InputGesture");

            var tabSaveAsItem = new MenuItem();
            tabContextMenu.Items.Add(tabSaveAsItem);
            // No shortcut is mirrored here because saveAsMenuItem has none.
            BindTo(tabSaveAsItem, HeaderedSelectingItemsControl.HeaderProperty, "#saveAsMenuItem.Header");
            BindTo(tabSaveAsItem, InputElement.IsEnabledProperty, "#saveAsMenuItem.IsEnabled");
            BindTo(tabSaveAsItem, MenuItem.CommandProperty, "#saveAsMenuItem.Command");

            tabContextMenu.Items.Add(new Separator());

            var tabFindItem = new MenuItem();
            tabContextMenu.Items.Add(tabFindItem);
            BindTo(tabFindItem, HeaderedSelectingItemsControl.HeaderProperty, "#findMenuItem.Header");
            BindTo(tabFindItem, InputElement.IsEnabledProperty, "#findMenuItem.IsEnabled");
            BindTo(tabFindItem, MenuItem.CommandProperty, "#findMenuItem.Command");
            BindTo(tabFindItem, MenuItem.InputGestureProperty, "#findMenuItem.InputGesture");

            var tabScrollToCurrentItem = new MenuItem();
            tabContextMenu.Items.Add(tabScrollToCurrentItem);
            BindTo(tabScrollToCurrentItem, HeaderedSelectingItemsControl.HeaderProperty, "#scrollToCurrentMenuItem.Header");
            BindTo(tabScrollToCurrentItem, InputElement.IsEnabledProperty, "#scrollToCurrentMenuItem.IsEnabled");
            BindTo(tabScrollToCurrentItem, MenuItem.CommandProperty, "#scrollToCurrentMenuItem.Command");
            BindTo(tabScrollToCurrentItem, MenuItem.InputGestureProperty, "#scrollToCurrentMenuItem.InputGesture");

            tabContextMenu.Items.Add(new Separator());

            var tabCheckSidItem = new MenuItem();
            tabContextMenu.Items.Add(tabCheckSidItem);
            BindTo(tabCheckSidItem, HeaderedSelectingItemsControl.HeaderProperty, "#checkSidMenuItem.Header");
            // StaysOpenOnClick is mirrored too, so toggling from the tab menu also leaves that
            // menu open.
            BindTo(tabCheckSidItem, MenuItem.StaysOpenOnClickProperty, "#checkSidMenuItem.StaysOpenOnClick");
            BindTo(tabCheckSidItem, InputElement.IsEnabledProperty, "#checkSidMenuItem.IsEnabled");
            BindTo(tabCheckSidItem, MenuItem.CommandProperty, "#checkSidMenuItem.Command");
            var tabCheckSidIcon = new Panel();
            tabCheckSidItem.Icon = tabCheckSidIcon;
            // Unlike the move icons, these images load their own bitmaps and bind CheckSidSelected
            // from the data context directly, not by mirroring named images.
            var tabCheckedImage = new Image { Source = LoadBitmap("/Assets/checkBoxChecked.bmp") };
            tabCheckSidIcon.Children.Add(tabCheckedImage);
            BindTo(tabCheckedImage, Visual.IsVisibleProperty, "CheckSidSelected");
            var tabUncheckedImage = new Image { Source = LoadBitmap("/Assets/checkBox.bmp") };
            tabCheckSidIcon.Children.Add(tabUncheckedImage);
            BindTo(tabUncheckedImage, Visual.IsVisibleProperty, "!CheckSidSelected");

            tabContextMenu.Items.Add(new Separator());

            var tabMoveLeftItem = new MenuItem();
            tabContextMenu.Items.Add(tabMoveLeftItem);
            BindTo(tabMoveLeftItem, HeaderedSelectingItemsControl.HeaderProperty, "#moveTabLeftMenuItem.Header");
            BindTo(tabMoveLeftItem, InputElement.IsEnabledProperty, "#moveTabLeftMenuItem.IsEnabled");
            BindTo(tabMoveLeftItem, MenuItem.CommandProperty, "#moveTabLeftMenuItem.Command");
            var tabMoveLeftImage = new Image();
            tabMoveLeftItem.Icon = tabMoveLeftImage;
            // Shares the bitmap already decoded for moveLeftImage rather than loading
            // arrowLeft.png again.
            BindTo(tabMoveLeftImage, Image.SourceProperty, "#moveLeftImage.Source");

            var tabMoveRightItem = new MenuItem();
            tabContextMenu.Items.Add(tabMoveRightItem);
            BindTo(tabMoveRightItem, HeaderedSelectingItemsControl.HeaderProperty, "#moveTabRightMenuItem.Header");
            BindTo(tabMoveRightItem, InputElement.IsEnabledProperty, "#moveTabRightMenuItem.IsEnabled");
            BindTo(tabMoveRightItem, MenuItem.CommandProperty, "#moveTabRightMenuItem.Command");
            var tabMoveRightImage = new Image();
            tabMoveRightItem.Icon = tabMoveRightImage;
            BindTo(tabMoveRightImage, Image.SourceProperty, "#moveRightImage.Source");

            tabContextMenu.Items.Add(new Separator());

            // Its fixed header differs from the main menu's "Close selected..."; only the enabled
            // state and the command are mirrored.
            var tabCloseItem = new MenuItem { Header = "Close..." };
            tabContextMenu.Items.Add(tabCloseItem);
            BindTo(tabCloseItem, InputElement.IsEnabledProperty, "#closeSelectedMenuItem.IsEnabled");
            BindTo(tabCloseItem, MenuItem.CommandProperty, "#closeSelectedMenuItem.Command");

            var tabCloseOthersItem = new MenuItem { Header = "Close other configurations..." };
            tabContextMenu.Items.Add(tabCloseOthersItem);
            BindTo(tabCloseOthersItem, InputElement.IsEnabledProperty, "#closeNonSelectedMenuItem.IsEnabled");
            BindTo(tabCloseOthersItem, MenuItem.CommandProperty, "#closeNonSelectedMenuItem.Command");

            // ItemTemplate builds each tab's header from its configuration view model, and
            // ContentTemplate below builds the selected tab's body; both go through XamlClosure_2
            // and DeferTemplate.
            tabControl.ItemTemplate = new DataTemplate
            {
                Content = DeferTemplate(XamlClosure_2.Build_2, serviceProvider),
            };
            tabControl.ContentTemplate = new DataTemplate
            {
                Content = DeferTemplate(XamlClosure_2.Build_3, serviceProvider),
            };

            // Attaching the scope to the window keeps it alive, since the bindings hold it only
            // weakly, and makes the registered names findable from the window.
            NameScope.SetNameScope(window, nameScope);
            // Completing the scope signals that no more names will be added, so "#name" lookups
            // still waiting can finish. It must come after the last Register call.
            nameScope.Complete();
        }
    }
}
