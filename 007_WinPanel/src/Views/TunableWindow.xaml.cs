/*
 * Builds the data grid that lists the window's view-model items, with item and selection bindings,
 * commands triggered by grid events, a context menu, two cell styles and sixteen columns. The
 * small helpers below all take the same name scope, so every binding they create resolves element
 * names such as "#copyMenuItem" against it. Columns are added in a fixed order between BeginInit
 * and EndInit. Each column's visibility is bound to the ColumnVisibilityDescriptors entry whose
 * index matches its position, 0 through 15.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using System;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
	public partial class TunableWindow : Window
	{
		private partial class XamlClosure_6
		{
			/// <summary>
			/// The name scope taken from the context is used both to register named elements and
			/// inside every binding, so the grid and its context menu can reach elements named
			/// elsewhere in the same scope.
			/// </summary>
			public static object Build_2(IServiceProvider serviceProvider)
			{
				var context = CreateContext(serviceProvider);
				INameScope nameScope = context.AvaloniaNameScope;

				var dataGrid = new TunableDataGrid();
				// Property changes are batched until the matching EndInit at the end of this
				// method, so the grid is only finalized once all its columns and styles are in
				// place; removing either call breaks the pair.
				dataGrid.BeginInit();
				dataGrid.Name = "DataGrid";
				// Registering the grid under "DataGrid" lets other bindings in this scope find it
				// by that name.
				nameScope.Register("DataGrid", dataGrid);
				dataGrid.Margin = new Thickness(10, 10, 10, 10);
				dataGrid.Bind(DataGrid.ItemsSourceProperty, CreateBinding(nameScope, "TunableViewModels"));
				dataGrid.AutoGenerateColumns = false;
				// SelectedItem and SelectedIndex are both two-way, so the view model can move the
				// selection as well as read it; with Extended mode several rows can be selected,
				// but these two properties each hold only one.
				dataGrid.Bind(DataGrid.SelectedItemProperty, CreateBinding(nameScope, "SelectedItem", BindingMode.TwoWay));
				dataGrid.Bind(DataGrid.SelectedIndexProperty, CreateBinding(nameScope, "SelectedIndex", BindingMode.TwoWay));
				dataGrid.SelectionMode = DataGridSelectionMode.Extended;
				dataGrid.CanUserResizeColumns = true;
				dataGrid.CanUserSortColumns = true;
				// A dynamic resource follows later changes to the "Background1" resource, and the
				// grid and its rows share that one brush.
				dataGrid.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Background1"));
				dataGrid.Bind(DataGrid.RowBackgroundProperty, new DynamicResourceExtension("Background1"));
				dataGrid.BorderThickness = new Thickness(0, 0, 0, 0);

				// Each behavior turns a grid event into a call of a command found on the data
				// context, for example SelectionChanged invokes the command bound at path
				// SelectionChangedEvent.
				BehaviorCollection behaviors = Interaction.GetBehaviors(dataGrid);
				behaviors.Add(CreateEventCommand(nameScope, "SelectionChanged", "SelectionChangedEvent"));
				behaviors.Add(CreateEventCommand(nameScope, "SortingChanged", "SortingChangedEvent"));

				var contextMenu = new ContextMenu();
				dataGrid.ContextMenu = contextMenu;
				// The context menu holds no commands of its own: each entry copies header, enabled
				// state, command and gesture from a same-named menu item elsewhere, so both menus
				// always act alike.
				contextMenu.Items.Add(CreateMenuItem(nameScope, "editValueMenuItem"));
				contextMenu.Items.Add(new Separator());
				contextMenu.Items.Add(CreateMenuItem(nameScope, "cutMenuItem"));
				contextMenu.Items.Add(CreateMenuItem(nameScope, "copyMenuItem"));
				contextMenu.Items.Add(CreateMenuItem(nameScope, "pasteMenuItem"));
				contextMenu.Items.Add(CreateMenuItem(nameScope, "deleteMenuItem"));
				contextMenu.Items.Add(new Separator());
				contextMenu.Items.Add(CreateMenuItem(nameScope, "findMenuItem"));
				contextMenu.Items.Add(new Separator());
				// The move items also copy their icon image from named images, which the other
				// entries lack.
				MenuItem moveUpMenuItem = CreateMenuItem(nameScope, "moveUpMenuItem");
				moveUpMenuItem.Icon = CreateIcon(nameScope, "moveUpImage");
				contextMenu.Items.Add(moveUpMenuItem);
				MenuItem moveDownMenuItem = CreateMenuItem(nameScope, "moveDownMenuItem");
				moveDownMenuItem.Icon = CreateIcon(nameScope, "moveDownImage");
				contextMenu.Items.Add(moveDownMenuItem);
				contextMenu.Items.Add(new Separator());
				contextMenu.Items.Add(CreateMenuItem(nameScope, "unsortMenuItem"));
				contextMenu.Items.Add(CreateMenuItem(nameScope, "captureSortMenuItem"));
				contextMenu.Items.Add(new Separator());
				contextMenu.Items.Add(CreateMenuItem(nameScope, "selectAllMenuItem"));
				contextMenu.Items.Add(CreateMenuItem(nameScope, "unselectMenuItem"));
				contextMenu.Items.Add(new Separator());

				// This entry is built by hand because it copies ItemsSource as well as header and
				// command, and it has neither an IsEnabled nor an InputGesture binding.
				var columnsMenuItem = new MenuItem();
				columnsMenuItem.Name = "ContextColumnsMenuItem";
				nameScope.Register("ContextColumnsMenuItem", columnsMenuItem);
				columnsMenuItem.Classes.Add("columnVisibility");
				columnsMenuItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, CreateBinding(nameScope, "#ColumnsMenuItem.Header"));
				columnsMenuItem.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(nameScope, "#ColumnsMenuItem.ItemsSource"));
				columnsMenuItem.Bind(MenuItem.CommandProperty, CreateBinding(nameScope, "#ColumnsMenuItem.Command"));
				contextMenu.Items.Add(columnsMenuItem);

				// Matches cells carrying the "Current" class inside a selected row; that class is
				// given to the Current column further down, so only its cells in selected rows
				// take these colors.
				var currentCellStyle = new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<DataGridCell>().Class("Current"));
				currentCellStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, CreateBinding(nameScope, "CurrentValueCellBackgound")));
				currentCellStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, CreateBinding(nameScope, "CurrentValueCellForeground")));
				dataGrid.Styles.Add(currentCellStyle);

				// Applies to cells of the difference column, which gets the "ComparisonResult"
				// class below; the background comes from the bound ComparisonColor and the
				// foreground is a fixed brush.
				var comparisonCellStyle = new Style(x => x.OfType<DataGridCell>().Class("ComparisonResult"));
				comparisonCellStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, CreateBinding(nameScope, "ComparisonColor")));
				comparisonCellStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4278190080u)));
				dataGrid.Styles.Add(comparisonCellStyle);

				// A template column has its own header and cell templates; SortMemberPath gives
				// the property the grid sorts by when this header is clicked.
				var errorColumn = new DataGridTemplateColumn
				{
					Header = "X",
					SortMemberPath = "Error",
					IsReadOnly = true
				};
				// Index 0 reads ColumnVisibilityDescriptors[0]; each later column uses the next
				// index, so inserting a column means shifting every following index to keep them
				// aligned.
				BindVisibility(errorColumn, nameScope, 0);
				errorColumn.HeaderTemplate = CreateTemplate(context, Build_3);
				errorColumn.CellTemplate = CreateTemplate(context, Build_4);
				dataGrid.Columns.Add(errorColumn);

				DataGridTextColumn modifiedColumn = CreateTextColumn(nameScope, "⚙", "Modified");
				modifiedColumn.Width = DataGridLength.Auto;
				BindVisibility(modifiedColumn, nameScope, 1);
				modifiedColumn.HeaderTemplate = CreateTemplate(context, Build_5);
				dataGrid.Columns.Add(modifiedColumn);

				DataGridTextColumn typeColumn = CreateTextColumn(nameScope, "Type", "Type");
				typeColumn.Width = DataGridLength.Auto;
				BindVisibility(typeColumn, nameScope, 2);
				typeColumn.HeaderTemplate = CreateTemplate(context, Build_6);
				dataGrid.Columns.Add(typeColumn);

				DataGridTextColumn fullNameColumn = CreateTextColumn(nameScope, "Full name", "FullName");
				fullNameColumn.Width = DataGridLength.Auto;
				fullNameColumn.MinWidth = 80;
				BindVisibility(fullNameColumn, nameScope, 3);
				fullNameColumn.HeaderTemplate = CreateTemplate(context, Build_7);
				dataGrid.Columns.Add(fullNameColumn);

				DataGridTextColumn categoryColumn = CreateTextColumn(nameScope, "Category", "Category");
				categoryColumn.Width = DataGridLength.Auto;
				categoryColumn.MinWidth = 80;
				BindVisibility(categoryColumn, nameScope, 4);
				categoryColumn.HeaderTemplate = CreateTemplate(context, Build_8);
				dataGrid.Columns.Add(categoryColumn);

				DataGridTextColumn blockColumn = CreateTextColumn(nameScope, "Block", "BlockName");
				blockColumn.Width = DataGridLength.Auto;
				blockColumn.MinWidth = 80;
				BindVisibility(blockColumn, nameScope, 5);
				blockColumn.HeaderTemplate = CreateTemplate(context, Build_9);
				dataGrid.Columns.Add(blockColumn);

				DataGridTextColumn fieldColumn = CreateTextColumn(nameScope, "Field", "FieldName");
				fieldColumn.Width = DataGridLength.Auto;
				fieldColumn.MinWidth = 80;
				BindVisibility(fieldColumn, nameScope, 6);
				fieldColumn.HeaderTemplate = CreateTemplate(context, Build_10);
				dataGrid.Columns.Add(fieldColumn);

				// This is the only column that can be edited: it is not read-only and has a
				// separate editing template, while every text column is made read-only by
				// CreateTextColumn.
				var currentColumn = new DataGridTemplateColumn
				{
					Header = "Current",
					SortMemberPath = "CurrentValue",
					IsReadOnly = false
				};
				currentColumn.CellStyleClasses.Add("Current");
				currentColumn.MinWidth = 100;
				currentColumn.MaxWidth = 300;
				BindVisibility(currentColumn, nameScope, 7);
				currentColumn.HeaderTemplate = CreateTemplate(context, Build_11);
				currentColumn.CellTemplate = CreateTemplate(context, Build_12);
				currentColumn.CellEditingTemplate = CreateTemplate(context, Build_13);
				dataGrid.Columns.Add(currentColumn);

				// No Width is set here, so this column keeps the default width within its 100 to
				// 300 bounds.
				DataGridTextColumn initialColumn = CreateTextColumn(nameScope, "Initial", "InitialValue");
				initialColumn.MinWidth = 100;
				initialColumn.MaxWidth = 300;
				BindVisibility(initialColumn, nameScope, 8);
				initialColumn.HeaderTemplate = CreateTemplate(context, Build_14);
				dataGrid.Columns.Add(initialColumn);

				DataGridTextColumn lowColumn = CreateTextColumn(nameScope, "Low", "Low");
				lowColumn.Width = DataGridLength.Auto;
				lowColumn.MinWidth = 80;
				BindVisibility(lowColumn, nameScope, 9);
				lowColumn.HeaderTemplate = CreateTemplate(context, Build_15);
				dataGrid.Columns.Add(lowColumn);

				DataGridTextColumn highColumn = CreateTextColumn(nameScope, "High", "High");
				highColumn.Width = DataGridLength.Auto;
				highColumn.MinWidth = 80;
				BindVisibility(highColumn, nameScope, 10);
				highColumn.HeaderTemplate = CreateTemplate(context, Build_16);
				dataGrid.Columns.Add(highColumn);

				DataGridTextColumn differenceColumn = CreateTextColumn(nameScope, "<->", "DifferenceType");
				differenceColumn.CellStyleClasses.Add("ComparisonResult");
				differenceColumn.Width = DataGridLength.Auto;
				// The five last columns, indices 11 through 15, carry this same tag.
				differenceColumn.Tag = "CompareViewOnly";
				BindVisibility(differenceColumn, nameScope, 11);
				differenceColumn.HeaderTemplate = CreateTemplate(context, Build_17);
				dataGrid.Columns.Add(differenceColumn);

				var current2Column = new DataGridTemplateColumn
				{
					Header = "Current2",
					SortMemberPath = "CurrentValue2",
					IsReadOnly = true,
					Width = new DataGridLength(100),
					Tag = "CompareViewOnly"
				};
				BindVisibility(current2Column, nameScope, 12);
				current2Column.HeaderTemplate = CreateTemplate(context, Build_18);
				current2Column.CellTemplate = CreateTemplate(context, Build_19);
				dataGrid.Columns.Add(current2Column);

				DataGridTextColumn initial2Column = CreateTextColumn(nameScope, "Initial2", "InitialValue2");
				initial2Column.Width = new DataGridLength(100);
				initial2Column.Tag = "CompareViewOnly";
				BindVisibility(initial2Column, nameScope, 13);
				initial2Column.HeaderTemplate = CreateTemplate(context, Build_20);
				dataGrid.Columns.Add(initial2Column);

				DataGridTextColumn low2Column = CreateTextColumn(nameScope, "Low2", "Low2");
				low2Column.Width = DataGridLength.Auto;
				low2Column.MinWidth = 80;
				low2Column.Tag = "CompareViewOnly";
				BindVisibility(low2Column, nameScope, 14);
				low2Column.HeaderTemplate = CreateTemplate(context, Build_21);
				dataGrid.Columns.Add(low2Column);

				DataGridTextColumn high2Column = CreateTextColumn(nameScope, "High2", "High2");
				high2Column.Width = DataGridLength.Auto;
				high2Column.MinWidth = 80;
				high2Column.Tag = "CompareViewOnly";
				BindVisibility(high2Column, nameScope, 15);
				high2Column.HeaderTemplate = CreateTemplate(context, Build_22);
				dataGrid.Columns.Add(high2Column);

				// Closes the batch opened by BeginInit once all sixteen columns have been added.
				dataGrid.EndInit();
				return dataGrid;
			}

			/// <summary>
			/// The name scope is held through a weak reference, so a binding does not by itself
			/// keep the scope alive; BindingMode.Default leaves the direction to the target
			/// property.
			/// </summary>
			private static Binding CreateBinding(INameScope nameScope, string path, BindingMode mode = BindingMode.Default)
			{
				return new Binding(path, mode)
				{
					NameScope = new WeakReference<INameScope>(nameScope)
				};
			}

			/// <summary>
			/// The command binding is set on the action, not on the trigger, so the command is read
			/// from the data context whenever the named event fires.
			/// </summary>
			private static EventTriggerBehavior CreateEventCommand(INameScope nameScope, string eventName, string commandPath)
			{
				var action = new InvokeCommandAction();
				action.Bind(InvokeCommandAction.CommandProperty, CreateBinding(nameScope, commandPath));
				var trigger = new EventTriggerBehavior
				{
					EventName = eventName
				};
				trigger.Actions.Add(action);
				return trigger;
			}

			/// <summary>
			/// Given "cutMenuItem", the four bindings read "#cutMenuItem.Header", ".IsEnabled",
			/// ".Command" and ".InputGesture".
			/// </summary>
			private static MenuItem CreateMenuItem(INameScope nameScope, string sourceName)
			{
				var item = new MenuItem();
				item.Bind(HeaderedSelectingItemsControl.HeaderProperty, CreateBinding(nameScope, "#" + sourceName + ".Header"));
				item.Bind(InputElement.IsEnabledProperty, CreateBinding(nameScope, "#" + sourceName + ".IsEnabled"));
				item.Bind(MenuItem.CommandProperty, CreateBinding(nameScope, "#" + sourceName + ".Command"));
				item.Bind(MenuItem.InputGestureProperty, CreateBinding(nameScope, "#" + sourceName + ".InputGesture"));
				return item;
			}

			/// <summary>
			/// Only the image source is copied from the named image; size and other image settings
			/// stay at their defaults.
			/// </summary>
			private static Image CreateIcon(INameScope nameScope, string sourceName)
			{
				var image = new Image();
				image.Bind(Image.SourceProperty, CreateBinding(nameScope, "#" + sourceName + ".Source"));
				return image;
			}

			/// <summary>
			/// Every text column is read-only, so values in these columns can only be shown, never
			/// edited in place.
			/// </summary>
			private static DataGridTextColumn CreateTextColumn(INameScope nameScope, string header, string path)
			{
				return new DataGridTextColumn
				{
					Header = header,
					Binding = CreateBinding(nameScope, path),
					IsReadOnly = true
				};
			}

			/// <summary>
			/// For index 3 the path becomes "ColumnVisibilityDescriptors[3]", and the value passes
			/// through ColumnVisibilityConverter.IsVisible before it reaches IsVisible.
			/// </summary>
			private static void BindVisibility(DataGridColumn column, INameScope nameScope, int index)
			{
				Binding binding = CreateBinding(nameScope, "ColumnVisibilityDescriptors[" + index + "]");
				binding.Converter = (IValueConverter)ColumnVisibilityConverter.IsVisible;
				column.Bind(DataGridColumn.IsVisibleProperty, binding);
			}

			/// <summary>
			/// The build delegate is stored rather than called here; it runs each time the template
			/// creates its content, for instance once for each cell that uses it.
			/// </summary>
			private static DataTemplate CreateTemplate(IServiceProvider provider, Func<IServiceProvider, object> build)
			{
				return new DataTemplate
				{
					Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(build, provider)
				};
			}
		}
	}
}
