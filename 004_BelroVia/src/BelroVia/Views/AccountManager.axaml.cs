/*
 * Builds the Account Manager window in code: a menu bar, an editable accounts grid with a context
 * menu, password and lockout rule fields, and commit/close buttons, all wired to event handlers.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelroVia.ViewModels;
using Avalonia.Threading;
using Avalonia;
using System;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace BelroVia.Views
{
    public partial class AccountManager : Window
    {
        /// <summary>
        /// Named controls, including each rule's "&lt;name&gt;_TextBox" and "&lt;name&gt;_Label",
        /// are registered in one scope that is attached to the window and completed only after the
        /// whole tree is built.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            T Register<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            Image AssetImage(string path) =>
                new Image { Source = new Bitmap(AssetLoader.Open(new Uri("avares://AppManager" + path))) };

            StackPanel RuleRow(string name, string tip, string text)
            {
                var textBox = Register(new TextBox(), name + "_TextBox");
                var label = Register(new Label { Content = text }, name + "_Label");
                ToolTip.SetTip(label, tip);
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children = { textBox, label }
                };
            }

            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AppManager/Assets/id_cards.ico")));
            CanMinimize = false;
            CanMaximize = false;
            Width = 740;
            Height = 520;
            MinWidth = 522;
            MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Title = "Account Manager";

            var mainPanel = Register(new DockPanel(), "MainPanel");
            Content = mainPanel;

            // Main menu
            var mainMenu = Register(new Menu { Background = Brushes.Gray, Foreground = Brushes.White }, "MainMenu");
            DockPanel.SetDock(mainMenu, Dock.Top);
            mainMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.LightGray),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.Black)
                }
            });

            var fileMenuItem = new MenuItem { Header = "_File" };
            var saveMenuItem = new MenuItem { Header = "Save configuration to file...", Icon = AssetImage("/Assets/save.png") };
            ToolTip.SetTip(saveMenuItem, "Save account configuration to a file (no passwords)");
            saveMenuItem.Click += SaveConfiguration;
            fileMenuItem.Items.Add(saveMenuItem);
            var loadMenuItem = new MenuItem { Header = "Load configuration from file...", Icon = AssetImage("/Assets/folder_out.png") };
            ToolTip.SetTip(loadMenuItem, "Load account configuration from a file (new passwords)");
            loadMenuItem.Click += LoadConfiguration;
            fileMenuItem.Items.Add(loadMenuItem);
            mainMenu.Items.Add(fileMenuItem);

            var helpMenuItem = new MenuItem { Header = "_Help" };
            var showHelpMenuItem = new MenuItem
            {
                Header = "Show Help...",
                InputGesture = KeyGesture.Parse("F1"),
                Icon = AssetImage("/Assets/Help.png")
            };
            ToolTip.SetTip(showHelpMenuItem, "Open Help document");
            showHelpMenuItem.Click += ShowHelp;
            helpMenuItem.Items.Add(showHelpMenuItem);
            mainMenu.Items.Add(helpMenuItem);

            mainPanel.Children.Add(mainMenu);

            // Content
            var accountManagerBorder = Register(new Border
            {
                Background = Brushes.DimGray,
                BorderBrush = Brushes.LightBlue,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5)
            }, "AccountManagerBorder");
            accountManagerBorder.Styles.Add(new Style(x => x.OfType<VirtualizingStackPanel>())
            {
                Setters = { new Setter(Panel.BackgroundProperty, Brushes.Gray) }
            });
            mainPanel.Children.Add(accountManagerBorder);

            var contentGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            accountManagerBorder.Child = contentGrid;

            var accountsGridBorder = Register(new Border
            {
                Background = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 10),
                BorderThickness = new Thickness(1)
            }, "AccountsGridBorder");
            Grid.SetRow(accountsGridBorder, 0);
            contentGrid.Children.Add(accountsGridBorder);

            // Accounts grid
            var accountsGrid = Register(new DataGrid
            {
                IsReadOnly = false,
                CanUserResizeColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                SelectionMode = DataGridSelectionMode.Single
            }, "AccountsGrid");
            accountsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("AccountList"));
            accountsGrid.LoadingRow += OnLoadingRow;
            accountsGrid.BeginningEdit += OnBeginningEdit;
            accountsGrid.CellEditEnded += OnCellEditEnded;
            accountsGrid.SelectionChanged += OnAccountSelectionChanged;
            accountsGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedAccountRow") { Mode = BindingMode.TwoWay });
            accountsGrid.Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Yellow),
                    new Setter(TextBox.CaretBrushProperty, Brushes.Black)
                }
            });
            accountsGrid.Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Gray),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.WhiteSmoke),
                    new Setter(DataGridColumnHeader.SeparatorBrushProperty, Brushes.DimGray)
                }
            });
            accountsGrid.Styles.Add(new Style(x => x.OfType<ContextMenu>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.LightGray),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Gray),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(1))
                }
            });

            accountsGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "✱",
                CellTemplate = new FuncDataTemplate<object>((_, _) => CreateChangeMarkerCell())
            });
            accountsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Account Name",
                Width = DataGridLength.Auto,
                Binding = new Binding("AccountName") { Mode = BindingMode.TwoWay }
            });
            accountsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Password",
                Width = DataGridLength.Auto,
                Binding = new Binding("PasswordDisplay") { Mode = BindingMode.TwoWay }
            });
            accountsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Level",
                Width = DataGridLength.Auto,
                Binding = new Binding("Level") { Mode = BindingMode.TwoWay }
            });
            accountsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Duration\n(days)",
                Width = DataGridLength.Auto,
                Binding = new Binding("DurationDisplay") { Mode = BindingMode.TwoWay }
            });
            accountsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Days\nLeft",
                Width = DataGridLength.Auto,
                IsReadOnly = true,
                Binding = new Binding("DaysLeftDisplay")
            });
            accountsGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Fixed\nPassword",
                Width = DataGridLength.Auto,
                CellTemplate = new FuncDataTemplate<object>((_, _) => CreateFixedPasswordCell())
            });
            accountsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Description",
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = true,
                Binding = new Binding("Description")
            });

            // Context menu of the accounts grid
            var contextMenu = new ContextMenu();
            accountsGrid.ContextMenu = contextMenu;

            var addAccountMenuItem = new MenuItem { Header = "Add account", Icon = AssetImage("/Assets/id_card_add.png") };
            ToolTip.SetTip(addAccountMenuItem, "Create a new account for the control\nNote: The account will only be added when the Commit button is pressed");
            ToolTip.SetShowOnDisabled(addAccountMenuItem, true);
            addAccountMenuItem.Click += AddAccountCommand;
            contextMenu.Items.Add(addAccountMenuItem);

            var unlockAccountMenuItem = Register(new MenuItem { Header = "Unlock account", Icon = AssetImage("/Assets/lock_open.png") }, "UnlockAccountMenuItem");
            ToolTip.SetTip(unlockAccountMenuItem, "Unlock an account which has been locked because of suspicious login behavior.\rNote: This command will execute immediately.");
            ToolTip.SetShowOnDisabled(unlockAccountMenuItem, true);
            unlockAccountMenuItem.Click += UnlockAccountCommand;
            contextMenu.Items.Add(unlockAccountMenuItem);

            var resetAccountMenuItem = Register(new MenuItem
            {
                Header = "Reset account",
                IsEnabled = false,
                Icon = AssetImage("/Assets/id_card_edit.png")
            }, "ResetAccountMenuItem");
            ToolTip.SetTip(resetAccountMenuItem, "Prepare the selected account for modifications\nNote: Changes will only be applied when the Commit button is pressed");
            ToolTip.SetShowOnDisabled(resetAccountMenuItem, true);
            resetAccountMenuItem.Click += ResetAccountCommand;
            contextMenu.Items.Add(resetAccountMenuItem);

            var removeAccountMenuItem = Register(new MenuItem
            {
                Header = "Remove account",
                InputGesture = KeyGesture.Parse("Delete"),
                IsEnabled = false,
                Icon = AssetImage("/Assets/id_card_delete.png")
            }, "RemoveAccountMenuItem");
            ToolTip.SetTip(removeAccountMenuItem, "Remove the selected account from the control\nNote: The account will not be removed until the Commit button is pressed");
            ToolTip.SetShowOnDisabled(removeAccountMenuItem, true);
            removeAccountMenuItem.Click += RemoveAccountCommand;
            contextMenu.Items.Add(removeAccountMenuItem);

            contextMenu.Items.Add(new Separator());

            var refreshGridMenuItem = new MenuItem
            {
                Header = "Refresh accounts grid",
                InputGesture = KeyGesture.Parse("F5"),
                Icon = AssetImage("/Assets/Refresh.png")
            };
            ToolTip.SetTip(refreshGridMenuItem, "Refresh the accounts grid");
            ToolTip.SetShowOnDisabled(refreshGridMenuItem, true);
            refreshGridMenuItem.Click += RefreshGridCommand;
            contextMenu.Items.Add(refreshGridMenuItem);

            var contextHelpMenuItem = new MenuItem
            {
                Header = "Help",
                InputGesture = KeyGesture.Parse("F1"),
                Icon = AssetImage("/Assets/Help.png")
            };
            ToolTip.SetTip(contextHelpMenuItem, "Show the Help topic for this dialog");
            contextHelpMenuItem.Click += ShowHelp;
            contextMenu.Items.Add(contextHelpMenuItem);

            accountsGridBorder.Child = accountsGrid;

            // Lower part: buttons and rules
            var lowerPanel = new StackPanel();
            Grid.SetRow(lowerPanel, 1);
            lowerPanel.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.SteelBlue),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.LightBlue),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 16, 10)),
                    new Setter(Layoutable.WidthProperty, 116d),
                    new Setter(Layoutable.HeightProperty, 25d)
                }
            });
            lowerPanel.Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 50d),
                    new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 4, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right)
                }
            });
            contentGrid.Children.Add(lowerPanel);

            var accountButtonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var addAccountButton = Register(new Button { Content = "Add Account" }, "AddAccountButton");
            ToolTip.SetTip(addAccountButton, "Create a new account for the control\nNote: The account will only be added when the Commit button is pressed");
            ToolTip.SetShowOnDisabled(addAccountButton, true);
            addAccountButton.Click += AddAccountCommand;
            accountButtonsPanel.Children.Add(addAccountButton);

            var removeAccountButton = Register(new Button { Content = "Remove Account", IsEnabled = false }, "RemoveAccountButton");
            ToolTip.SetTip(removeAccountButton, "Remove the selected account from the control\nNote: The account will not be removed until the Commit button is pressed");
            ToolTip.SetShowOnDisabled(removeAccountButton, true);
            removeAccountButton.Click += RemoveAccountCommand;
            accountButtonsPanel.Children.Add(removeAccountButton);

            var resetAccountButton = Register(new Button { Content = "Reset Account", IsEnabled = false }, "ResetAccountButton");
            ToolTip.SetTip(resetAccountButton, "Prepare the selected account for modifications\nNote: Changes will only be applied when the Commit button is pressed");
            ToolTip.SetShowOnDisabled(resetAccountButton, true);
            resetAccountButton.Click += ResetAccountCommand;
            accountButtonsPanel.Children.Add(resetAccountButton);

            var unlockAccountButton = Register(new Button { Content = "Unlock Account", IsEnabled = false }, "UnlockAccountButton");
            ToolTip.SetTip(unlockAccountButton, "Unlock an account which has been locked because of suspicious login behavior");
            ToolTip.SetShowOnDisabled(unlockAccountButton, true);
            unlockAccountButton.Click += UnlockAccountCommand;
            accountButtonsPanel.Children.Add(unlockAccountButton);

            lowerPanel.Children.Add(accountButtonsPanel);

            var rulesGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            rulesGrid.Bind(Layoutable.WidthProperty, new Binding("Width") { Source = accountsGridBorder });
            lowerPanel.Children.Add(rulesGrid);

            // Password strength rules
            var passwordStrengthPanel = Register(new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(12)
            }, "PasswordStrengthPanel");
            Grid.SetRow(passwordStrengthPanel, 0);
            Grid.SetColumn(passwordStrengthPanel, 0);
            passwordStrengthPanel.Children.Add(Register(new Label
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 6),
                Content = "PASSWORD STRENGTH RULES"
            }, "PasswordStrengthRules"));
            passwordStrengthPanel.Children.Add(RuleRow("PasswordLength",
                "A password is required to have at least this many characters",
                "Minimum password length"));
            passwordStrengthPanel.Children.Add(RuleRow("MinDigits",
                "A password is required to contain at least this many digits (0-9)",
                "Minimum number of digits"));
            passwordStrengthPanel.Children.Add(RuleRow("MinLowerCase",
                "A password is required to contain at least this many lowercase letters (a-z)",
                "Minimum number of lowercase letters"));
            passwordStrengthPanel.Children.Add(RuleRow("MinUpperCase",
                "A password is required to contain at least this many uppercase letters (A-Z)",
                "Minimum number of uppercase letters"));
            passwordStrengthPanel.Children.Add(RuleRow("MinSymbols",
                "A password is required to contain at least this many characters which are not digits or letters",
                "Minimum number of symbols"));
            passwordStrengthPanel.Children.Add(RuleRow("MinLetters",
                "A password is required to contain at least this many characters which are letters (A-Za-z)",
                "Minimum number of letters"));
            passwordStrengthPanel.Children.Add(RuleRow("MinNonLetters",
                "A password is required to contain at least this many characters which are symbols or digits (non-letters)",
                "Minimum number of non-letters"));
            rulesGrid.Children.Add(passwordStrengthPanel);

            // Account lockout rules
            var accountLockoutPanel = Register(new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 24)
            }, "AccountLockoutPanel");
            Grid.SetRow(accountLockoutPanel, 0);
            Grid.SetColumn(accountLockoutPanel, 1);
            var accountLockoutRules = Register(new Label
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 6),
                Content = "ACCOUNT LOCKOUT RULES"
            }, "AccountLockoutRules");
            ToolTip.SetTip(accountLockoutRules, "These rules govern when an account will automatically be\rlocked after a specified number of failed login attempts.\rThis is to prevent brute-force attacks, where attackers try\rto guess passwords.");
            accountLockoutPanel.Children.Add(accountLockoutRules);
            accountLockoutPanel.Children.Add(RuleRow("LockTime",
                "How long, in seconds, an account lockout lasts",
                "Lockout duration (seconds)"));
            accountLockoutPanel.Children.Add(RuleRow("FailInterval",
                "If consecutive login failures occur within this time window,\rthey will be counted toward an account lockout",
                "Failed login counter active time (seconds)"));
            accountLockoutPanel.Children.Add(RuleRow("FailCount",
                "The number of consecutive login failures that are allowed before an account lockout",
                "Maximum consecutive login failures"));
            rulesGrid.Children.Add(accountLockoutPanel);

            // Commit and close
            var dialogButtonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var commitButton = Register(new Button
            {
                IsEnabled = false,
                Margin = new Thickness(16, 4, 0, 4),
                Content = "Commit Changes"
            }, "CommitButton");
            commitButton.Click += CommitCommand;
            dialogButtonsPanel.Children.Add(commitButton);

            var closeButton = Register(new Button
            {
                Margin = new Thickness(16, 4, 0, 4),
                Content = "Close"
            }, "CloseButton");
            closeButton.Click += CloseCommand;
            dialogButtonsPanel.Children.Add(closeButton);

            lowerPanel.Children.Add(dialogButtonsPanel);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
