/*
 * Builds the datalog configuration window's parameter editor in code: a header with Revision and
 * Comments text boxes above a data grid of parameter view models. Bindings without an explicit
 * source resolve against the data context. The grid's SelectionChanged and SortingChanged events
 * are routed to commands on the data context. Its context menu items copy their header, enabled
 * state, command and gesture from menu items that are looked up by name in the passed name scope,
 * so both menus drive the same commands.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using WinPanel.ViewModels;
using Avalonia.Xaml.Interactions.Core;

namespace WinPanel.Views
{
    public partial class DatalogCfgWindow : Window
    {
        /// <summary>
        /// Returns a two-row grid with the header in row 0 and the data grid in row 1. The
        /// nameScope must hold the controls whose names are passed to the mirror helpers, because
        /// the context menu's element bindings resolve those names through it.
        /// </summary>
        private Control BuildParameterEditor(INameScope nameScope)
        {
            // The Auto row sizes to the header's content. The star row gives the data grid all of
            // the remaining height.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

            var header = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(5)
            };
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var revisionLabel = new TextBlock
            {
                Text = "Revision (CFG_ID):",
                TextAlignment = TextAlignment.Right,
                Padding = new Thickness(0, 5, 0, 0),
                Margin = new Thickness(5)
            };
            Grid.SetRow(revisionLabel, 0);
            // Only this label's foreground is bound. It follows the RevisionLabelColor property of
            // the data context.
            revisionLabel.Bind(TextBlock.ForegroundProperty, new Binding("RevisionLabelColor"));
            header.Children.Add(revisionLabel);

            var revisionBox = new TextBox { Margin = new Thickness(5) };
            Grid.SetRow(revisionBox, 0);
            Grid.SetColumn(revisionBox, 1);
            revisionBox.Bind(TextBox.TextProperty, new Binding("Revision"));
            header.Children.Add(revisionBox);

            var commentsLabel = new TextBlock
            {
                Text = "Comments:",
                TextAlignment = TextAlignment.Right,
                Padding = new Thickness(0, 5, 0, 0),
                Margin = new Thickness(5)
            };
            Grid.SetRow(commentsLabel, 1);
            header.Children.Add(commentsLabel);

            // AcceptsReturn lets Enter insert line breaks instead of being ignored. The fixed
            // height of 80 keeps long comments from growing the header row.
            var commentsBox = new TextBox
            {
                Height = 80,
                Margin = new Thickness(5),
                AcceptsReturn = true
            };
            Grid.SetRow(commentsBox, 1);
            Grid.SetColumn(commentsBox, 1);
            commentsBox.Bind(TextBox.TextProperty, new Binding("Comments"));
            header.Children.Add(commentsBox);

            var dataGrid = new DatalogCfgDataGrid
            {
                Name = "DataGrid",
                Margin = new Thickness(0),
                AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Extended,
                CanUserResizeColumns = true,
                CanUserSortColumns = true,
                BorderThickness = new Thickness(0)
            };
            Grid.SetRow(dataGrid, 1);
            // Registering the grid under "DataGrid" lets it be found by that name through the same
            // scope the menu bindings use.
            nameScope.Register("DataGrid", dataGrid);
            root.Children.Add(dataGrid);

            dataGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("DatalogCfgParameterViewModels"));
            // SelectedItem and SelectedIndex are both two-way, so the view model can set the
            // selection as well as read it.
            dataGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedItem") { Mode = BindingMode.TwoWay });
            dataGrid.Bind(DataGrid.SelectedIndexProperty, new Binding("SelectedIndex") { Mode = BindingMode.TwoWay });
            // A dynamic resource lookup re-applies the brush whenever the "Background1" resource
            // changes, not only when the grid is created.
            dataGrid.Bind(DataGrid.BackgroundProperty, new DynamicResourceExtension("Background1"));
            dataGrid.Bind(DataGrid.RowBackgroundProperty, new DynamicResourceExtension("Background1"));

            // Each trigger invokes a command on the data context when the grid raises the named
            // event. For example, a sort raises SortingChanged and runs SortingChangedEvent.
            var behaviors = Interaction.GetBehaviors(dataGrid);
            behaviors.Add(CreateCommandTrigger("SelectionChanged", "SelectionChangedEvent"));
            behaviors.Add(CreateCommandTrigger("SortingChanged", "SortingChangedEvent"));

            var contextMenu = new ContextMenu();
            dataGrid.ContextMenu = contextMenu;
            // Each entry is a mirror of a named menu item. Its text, enabled state and command
            // therefore stay in step with that item, and no command logic lives here.
            contextMenu.Items.Add(CreateMirrorMenuItem("insertRowMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("commentOutMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("uncommentMenuItem", nameScope));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMirrorMenuItem("cutMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("copyMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("pasteMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("deleteMenuItem", nameScope));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMirrorMenuItem("findMenuItem", nameScope));
            contextMenu.Items.Add(new Separator());

            // CreateMirrorMenuItem does not bind Icon, so the move items attach a separately
            // mirrored image.
            var moveUpItem = CreateMirrorMenuItem("moveUpMenuItem", nameScope);
            moveUpItem.Icon = CreateMirrorImage("moveUpImage", nameScope);
            contextMenu.Items.Add(moveUpItem);

            var moveDownItem = CreateMirrorMenuItem("moveDownMenuItem", nameScope);
            moveDownItem.Icon = CreateMirrorImage("moveDownImage", nameScope);
            contextMenu.Items.Add(moveDownItem);

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMirrorMenuItem("unsortMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("captureSortMenuItem", nameScope));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMirrorMenuItem("selectAllMenuItem", nameScope));
            contextMenu.Items.Add(CreateMirrorMenuItem("unselectMenuItem", nameScope));

            // The error column displays a template but sorts by the Error property, and it cannot
            // be edited.
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "X",
                SortMemberPath = "Error",
                IsReadOnly = true,
                HeaderTemplate = new FuncDataTemplate<object>((_, _) => BuildErrorHeader()),
                CellTemplate = new FuncDataTemplate<object>((_, _) => BuildErrorCell())
            });

            dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "//",
                Binding = new Binding("CommentedOut"),
                IsReadOnly = true,
                Width = DataGridLength.Auto,
                HeaderTemplate = new FuncDataTemplate<object>((_, _) => BuildCommentedOutHeader())
            });

            // The Detail and Tag columns are editable. The CellEditingTemplate replaces the
            // display template while a cell is in edit mode. MinWidth stops the Auto width from
            // shrinking the column below 240 (Detail) or 400 (Tag).
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Detail",
                SortMemberPath = "Detail",
                IsReadOnly = false,
                Width = DataGridLength.Auto,
                MinWidth = 240,
                HeaderTemplate = new FuncDataTemplate<object>((_, _) => BuildDetailHeader()),
                CellTemplate = new FuncDataTemplate<object>((_, _) => BuildDetailCell()),
                CellEditingTemplate = new FuncDataTemplate<object>((_, _) => BuildDetailEditor())
            });

            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Tag",
                SortMemberPath = "Tag",
                IsReadOnly = false,
                Width = DataGridLength.Auto,
                MinWidth = 400,
                HeaderTemplate = new FuncDataTemplate<object>((_, _) => BuildTagHeader()),
                CellTemplate = new FuncDataTemplate<object>((_, _) => BuildTagCell()),
                CellEditingTemplate = new FuncDataTemplate<object>((_, _) => BuildTagEditor())
            });

            return root;
        }

        /// <summary>
        /// Creates a behavior that, when the object it is attached to raises eventName, runs the
        /// command found at commandPath. That path resolves against the data context of the target
        /// object.
        /// </summary>
        private static EventTriggerBehavior CreateCommandTrigger(string eventName, string commandPath)
        {
            var action = new InvokeCommandAction();
            action.Bind(InvokeCommandAction.CommandProperty, new Binding(commandPath));

            var trigger = new EventTriggerBehavior { EventName = eventName };
            trigger.Actions.Add(action);
            return trigger;
        }

        /// <summary>
        /// Setting NameScope makes a "#name" path resolve in the given scope rather than the scope
        /// of the target control. The weak reference keeps the binding from holding that scope
        /// alive.
        /// </summary>
        private static Binding ElementBinding(string path, INameScope nameScope)
        {
            return new Binding(path) { NameScope = new WeakReference<INameScope>(nameScope) };
        }

        /// <summary>
        /// For sourceName "copyMenuItem" this binds Header to "#copyMenuItem.Header", and does the
        /// same for IsEnabled, Command and InputGesture. Because IsEnabled and Command both come
        /// from the source item, the mirror is enabled and runs exactly as the source does.
        /// </summary>
        private static MenuItem CreateMirrorMenuItem(string sourceName, INameScope nameScope)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, ElementBinding("#" + sourceName + ".Header", nameScope));
            item.Bind(InputElement.IsEnabledProperty, ElementBinding("#" + sourceName + ".IsEnabled", nameScope));
            item.Bind(MenuItem.CommandProperty, ElementBinding("#" + sourceName + ".Command", nameScope));
            item.Bind(MenuItem.InputGestureProperty, ElementBinding("#" + sourceName + ".InputGesture", nameScope));
            return item;
        }

        /// <summary>
        /// Mirrors only the Source of the named image, so the context menu shows the same picture
        /// as that image.
        /// </summary>
        private static Image CreateMirrorImage(string sourceName, INameScope nameScope)
        {
            var image = new Image();
            image.Bind(Image.SourceProperty, ElementBinding("#" + sourceName + ".Source", nameScope));
            return image;
        }
    }
}
