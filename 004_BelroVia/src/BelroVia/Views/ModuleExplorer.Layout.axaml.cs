/*
 * Builds the Module Explorer window's whole visual tree in code: a top menu bar, then a scrollable
 * body holding hidden chassis tabs, a 16-slot module grid, a title box, progress and description
 * panels and a hidden plot panel. Local helpers name each control and register it in one
 * NameScope, and click handlers are wired as items are created. Several handlers are shared: the
 * description, details, update and write-to-file handlers each serve both a window-level menu item
 * and the per-slot or description context menus. The scope is attached to the window only at the
 * end, after every name is registered, and is then completed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using BelroVia.ViewModels;
using System;
using System.Linq;
using System.Net.NetworkInformation;


namespace BelroVia.Views
{
    public partial class ModuleExplorer : Window
    {
        /// <summary>
        /// Must run before anything looks controls up by name, since the NameScope is attached to
        /// the window only in its last steps.
        /// </summary>
        private void BuildLayout()
        {
            // Sets the grid's column count and the count of slot labels and module labels built
            // below; it does not change the chassis tab count, which is fixed at five.
            const int slotCount = 16;
            var nameScope = new NameScope();

            // Sets the control's Name and registers it in the shared scope; because every name is
            // registered in the same scope, each one passed in must be unique.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // Loads a bitmap from the AppManager assembly's embedded resources; the path must
            // start with a slash because it is appended directly after the authority.
            Image AssetImage(string path) =>
                new Image { Source = new Bitmap(AssetLoader.Open(new Uri("avares://AppManager" + path))) };

            // Builds an enabled or disabled command item with a tooltip, a keyboard gesture and a
            // click handler; the gesture text goes through KeyGesture.Parse, so it must be in a
            // form that parser accepts.
            MenuItem CommandItem(string header, string name, string tip, bool enabled, string gesture, EventHandler<RoutedEventArgs> handler)
            {
                var item = Named(new MenuItem { Header = header, IsEnabled = enabled, InputGesture = KeyGesture.Parse(gesture) }, name);
                ToolTip.SetTip(item, tip);
                // Several command items start disabled, and without this their tooltips would not
                // appear while disabled.
                ToolTip.SetShowOnDisabled(item, true);
                item.Click += handler;
                return item;
            }

            // Like CommandItem but with no tooltip or gesture; used for the per-slot context
            // menus.
            MenuItem SlotItem(string header, string name, bool enabled, EventHandler<RoutedEventArgs> handler)
            {
                var item = Named(new MenuItem { Header = header, IsEnabled = enabled }, name);
                item.Click += handler;
                return item;
            }

            // Slot 1 is labelled "PS1" and the rest are numbered from one after it, so slot 2
            // gives "A1" and slot 16 gives "A15".
            string SlotText(int slot) => slot == 1 ? "PS1" : "A" + (slot - 1);

            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AppManager/Assets/ModuleExplorer.ico")));
            // The window can be resized within the minimums below but cannot be minimized or
            // maximized.
            CanMinimize = false;
            CanMaximize = false;
            Width = 470;
            Height = 740;
            MinWidth = 180;
            MinHeight = 260;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Title = "Module Explorer";

            var mainPanel = Named(new DockPanel(), "MainPanel");
            Content = mainPanel;

            // Main menu
            var mainMenu = Named(new Menu
            {
                Background = new ImmutableSolidColorBrush(0xFF808080),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            }, "MainMenu");
            DockPanel.SetDock(mainMenu, Dock.Top);
            // This style sits on the menu, so it reaches every MenuItem below the menu in the tree
            // and overrides the menu's own colors for them.
            mainMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD3D3D3)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF000000))
                }
            });
            mainPanel.Children.Add(mainMenu);

            var controlMenu = new MenuItem { Header = "_Control" };
            // Starts hidden and has no enabled flag, so it stays invisible until other code sets
            // IsVisible.
            var installServicePackMenuItem = Named(new MenuItem
            {
                Header = "Install service pack...",
                IsVisible = false,
                Icon = AssetImage("/Assets/cd_add.png")
            }, "InstallServicePackMenuItem");
            ToolTip.SetTip(installServicePackMenuItem, "Apply a service pack containing module updates from Obtanix to the control");
            ToolTip.SetShowOnDisabled(installServicePackMenuItem, true);
            installServicePackMenuItem.Click += InstallServicepackCommand;
            controlMenu.Items.Add(installServicePackMenuItem);
            controlMenu.Items.Add(new Separator());
            // The description and details items start disabled, while both update items start
            // enabled.
            controlMenu.Items.Add(CommandItem("Show selected module description...", "ModuleDescriptionMenuItem",
                "Show description for the selected module", false, "Ctrl+D", OnShowModuleDescription));
            controlMenu.Items.Add(CommandItem("Show selected module details...", "ModuleDetailsMenuItem",
                "Show detailed description for the selected module", false, "Shift+D", OnShowModuleDetails));
            controlMenu.Items.Add(new Separator());
            controlMenu.Items.Add(CommandItem("Update selected modules", "UpdateSelectedModulesMenuItem",
                "Update the selected modules if they have an available service pack", true, "Ctrl+U", OnUpdateSelectedModules));
            controlMenu.Items.Add(CommandItem("Update all modules", "UpdateAllModulesMenuItem",
                "Update each module which has an available service pack", true, "Shift+U", OnUpdateAllModules));
            mainMenu.Items.Add(controlMenu);

            var helpMenu = new MenuItem { Header = "_Help" };
            var showHelpMenuItem = new MenuItem
            {
                Header = "Show Help...",
                InputGesture = KeyGesture.Parse("F1"),
                Icon = AssetImage("/Assets/Help.png")
            };
            ToolTip.SetTip(showHelpMenuItem, "Open Help document");
            showHelpMenuItem.Click += OnShowHelp;
            helpMenu.Items.Add(showHelpMenuItem);
            mainMenu.Items.Add(helpMenu);

            // Dialog body
            var dialogBorder = Named(new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF808080),
                Padding = new Thickness(10)
            }, "DialogBorder");
            mainPanel.Children.Add(dialogBorder);

            var scrollViewer = Named(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, "MyScrollViewer");
            dialogBorder.Child = scrollViewer;

            var stackPanel = Named(new StackPanel(), "MyStackPanel");
            scrollViewer.Content = stackPanel;

            // The tab control and all five chassis tabs start hidden, and the tabs are reachable
            // by the names Chassis1Tab to Chassis5Tab.
            var tabs = Named(new TabControl
            {
                IsVisible = false,
                Background = new ImmutableSolidColorBrush(0xFFD3D3D3),
                Foreground = new ImmutableSolidColorBrush(0xFF696969)
            }, "Tabs");
            for (int chassis = 1; chassis <= 5; chassis++)
            {
                tabs.Items.Add(Named(new TabItem { Header = "Chassis" + chassis, IsVisible = false }, $"Chassis{chassis}Tab"));
            }
            stackPanel.Children.Add(tabs);

            var chassisPanel = new StackPanel();
            stackPanel.Children.Add(chassisPanel);

            // Styles added to this panel apply to every TextBlock, ContextMenu and Label inside
            // it, including the module grid's slot labels, module labels and slot context menus.
            var slotPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            slotPanel.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.BackgroundProperty, new ImmutableSolidColorBrush(0xFF000000)),
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFDCDCDC)),
                    new Setter(Layoutable.HeightProperty, 19d),
                    new Setter(Layoutable.WidthProperty, 26d),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom)
                }
            });
            slotPanel.Styles.Add(new Style(x => x.OfType<ContextMenu>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF000000)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFDCDCDC)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF808080)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(1))
                }
            });
            // Each module Label is laid out as 320 wide by 26 high and then rotated 90 degrees
            // about its center, so it is drawn as a vertical strip 26 wide and 320 tall. The
            // negative horizontal and positive vertical margins shrink its layout slot to 320 -
            // 292 = 28 wide and 26 + 272 = 298 high, so each grid column stays narrow and tall
            // enough for the rotated strip.
            slotPanel.Styles.Add(new Style(x => x.OfType<Label>())
            {
                Setters =
                {
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF000000)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFDCDCDC)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFDCDCDC)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(Layoutable.WidthProperty, 320d),
                    new Setter(Layoutable.MarginProperty, new Thickness(-146, 136, -146, 136)),
                    new Setter(Visual.RenderTransformProperty, new RotateTransform(90))
                }
            });
            chassisPanel.Children.Add(slotPanel);

            // Three auto-sized rows: row 0 holds the top slot labels, row 1 the module panels and
            // labels, and row 2 the bottom slot labels, all sharing one column per slot.
            var moduleGrid = Named(new Grid(), "ModuleGrid");
            for (int column = 0; column < slotCount; column++)
            {
                moduleGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            }
            for (int row = 0; row < 3; row++)
            {
                moduleGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            slotPanel.Children.Add(moduleGrid);

            for (int slot = 1; slot <= slotCount; slot++)
            {
                var topSlotLabel = Named(new TextBlock { Text = SlotText(slot) }, $"TopSlotLabel{slot}");
                Grid.SetRow(topSlotLabel, 0);
                // Slots are numbered from 1, while grid columns start at 0.
                Grid.SetColumn(topSlotLabel, slot - 1);
                moduleGrid.Children.Add(topSlotLabel);
            }

            for (int slot = 1; slot <= slotCount; slot++)
            {
                // Acts as the framed backing for the slot; it picks up the rotated, bordered Label
                // style from the slot panel.
                var modulePanel = Named(new Label(), $"Module{slot}Panel");
                Grid.SetRow(modulePanel, 1);
                Grid.SetColumn(modulePanel, slot - 1);
                moduleGrid.Children.Add(modulePanel);

                // Shares the panel's cell and is added after it, so it draws on top; the local
                // transparent background and zero border override the style's values, leaving the
                // panel's frame visible while this label supplies the text and context menu.
                var moduleLabel = Named(new Label
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                    BorderThickness = new Thickness(0),
                    Content = slot == 1 ? "PS Module 1" : "Module A" + (slot - 1)
                }, $"Module{slot}Label");
                Grid.SetRow(moduleLabel, 1);
                Grid.SetColumn(moduleLabel, slot - 1);

                var slotMenu = new ContextMenu();
                // Description and details start disabled in every slot, while write-to-file starts
                // enabled; these reuse the same handlers as the Control menu and the description
                // context menu.
                slotMenu.Items.Add(SlotItem("Show description", $"Slot{slot}_Description", false, OnShowModuleDescription));
                slotMenu.Items.Add(SlotItem("Show details", $"Slot{slot}_Details", false, OnShowModuleDetails));
                slotMenu.Items.Add(SlotItem("Write information to file", $"Slot{slot}_InformationToFile", true, OnWriteModuleInformationToFile));
                slotMenu.Items.Add(new Separator());
                // Only slot 2 starts with its update item enabled, and its handler is the same one
                // the Control menu uses for updating selected modules.
                slotMenu.Items.Add(SlotItem("Update module", $"UpdateModule{slot}", slot == 2, OnUpdateSelectedModules));
                moduleLabel.ContextMenu = slotMenu;

                moduleGrid.Children.Add(moduleLabel);
            }

            for (int slot = 1; slot <= slotCount; slot++)
            {
                // Repeats the top labels in row 2 under distinct names, so each slot is labelled
                // above and below its module.
                var slotLabel = Named(new TextBlock { Text = SlotText(slot) }, $"SlotLabel{slot}");
                Grid.SetRow(slotLabel, 2);
                Grid.SetColumn(slotLabel, slot - 1);
                moduleGrid.Children.Add(slotLabel);
            }

            var moduleTitle = Named(new TextBox
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 5, 0, 0),
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Text = "<select a module>"
            }, "ModuleTitle");
            // Resolves TitleLineFontWeight against the window's DataContext, so the title weight
            // follows the view model rather than a fixed value.
            moduleTitle.Bind(TextBox.FontWeightProperty, new Binding("TitleLineFontWeight"));
            stackPanel.Children.Add(moduleTitle);

            // Added empty and reachable only by its name.
            stackPanel.Children.Add(Named(new StackPanel { Orientation = Orientation.Vertical }, "ProgressStackPanel"));

            var descriptionStackPanel = Named(new StackPanel { Margin = new Thickness(3, 0, 0, 0) }, "DescriptionStackPanel");
            // Any TextBlock added to the description panel wraps and is left-aligned without
            // further setup.
            descriptionStackPanel.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left)
                }
            });
            // Both items start disabled, and write-to-file shares its handler with the per-slot
            // menu items.
            var descriptionMenu = new ContextMenu();
            var copyModuleInformationMenuItem = Named(new MenuItem
            {
                Header = "Copy module information",
                IsEnabled = false,
                Icon = AssetImage("/Assets/Clipboard.png")
            }, "CopyModuleInformationMenuItem");
            copyModuleInformationMenuItem.Click += OnCopyModuleInformation;
            descriptionMenu.Items.Add(copyModuleInformationMenuItem);
            var writeModuleInformationToFileMenuItem = Named(new MenuItem
            {
                Header = "Write module information to file",
                IsEnabled = false,
                Icon = AssetImage("/Assets/form_yellow_edit.png")
            }, "WriteModuleInformationToFileMenuItem");
            writeModuleInformationToFileMenuItem.Click += OnWriteModuleInformationToFile;
            descriptionMenu.Items.Add(writeModuleInformationToFileMenuItem);
            descriptionStackPanel.ContextMenu = descriptionMenu;
            stackPanel.Children.Add(descriptionStackPanel);

            // Starts hidden and is placed last in the scrolling stack.
            var plotPanel = Named(new StackPanel { IsVisible = false }, "PlotPanel");
            DockPanel.SetDock(plotPanel, Dock.Bottom);
            stackPanel.Children.Add(plotPanel);

            // Attaching the scope to the window lets name lookups from the window find every
            // control registered above.
            NameScope.SetNameScope(this, nameScope);
            // Marks registration as finished, so every name must be registered before this call.
            nameScope.Complete();
        }
    }
}
