/*
 * Builds the main window's parameter grid in code. The result is a PanelDataGrid whose rows,
 * selection, colours, context menu, a per-cell style and twelve columns are bound to the data
 * context or to named elements through reflection bindings. Build_4 drives the whole construction,
 * and each private helper produces one kind of piece from the same service provider, so every
 * binding, dynamic resource and name lookup resolves in one scope. Columns are appended in order
 * with visibility indices 0 through 11. Each index reads the matching slot of
 * ColumnVisibilityDescriptors, so reordering columns means renumbering those indices too.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using WinPanel.ViewModels;

namespace WinPanel.Views;

public partial class MainWindow : Window
{
  private partial class XamlClosure_4
  {
    /// <summary>
    /// Every property, binding, behavior, style and column is set between BeginInit and EndInit, so
    /// the grid finishes initializing only once it is fully configured.
    /// </summary>
    public static object Build_4(IServiceProvider serviceProvider)
    {
      var dataGrid = new PanelDataGrid();
      ((ISupportInitialize)dataGrid).BeginInit();
      dataGrid.Name = "DataGrid";
      (serviceProvider.GetService(typeof(INameScope)) as INameScope)?.Register("DataGrid", dataGrid);
      dataGrid.Margin = new Thickness(0, 0, 0, 0);
      // Rows come from ParameterViewModels. SelectedItem and SelectedIndex are both two-way, so
      // the view model receives the user's selection as both an item and an index, even though
      // Extended mode allows several rows to be selected.
      dataGrid.Bind(Avalonia.Controls.DataGrid.ItemsSourceProperty, CreateBinding(serviceProvider, "ParameterViewModels"));
      dataGrid.AutoGenerateColumns = false;
      dataGrid.Bind(Avalonia.Controls.DataGrid.SelectedItemProperty, CreateBinding(serviceProvider, "SelectedItem", BindingMode.TwoWay));
      dataGrid.Bind(Avalonia.Controls.DataGrid.SelectedIndexProperty, CreateBinding(serviceProvider, "SelectedIndex", BindingMode.TwoWay));
      dataGrid.SelectionMode = DataGridSelectionMode.Extended;
      dataGrid.CanUserResizeColumns = true;
      dataGrid.CanUserSortColumns = true;
      // Background and RowBackground use the same dynamic resource, so rows match the grid and
      // both follow resource changes at runtime.
      dataGrid.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Background1").ProvideValue(serviceProvider));
      dataGrid.Bind(Avalonia.Controls.DataGrid.RowBackgroundProperty, new DynamicResourceExtension("Background1").ProvideValue(serviceProvider));
      dataGrid.BorderThickness = new Thickness(0, 0, 0, 0);

      // Each trigger runs the command bound at the given path when the named grid event fires; for
      // example, SelectionChanged invokes SelectionChangedEvent.
      var behaviors = Interaction.GetBehaviors(dataGrid);
      behaviors.Add(CreateEventCommandTrigger(serviceProvider, "SelectionChanged", "SelectionChangedEvent"));
      behaviors.Add(CreateEventCommandTrigger(serviceProvider, "SortingChanged", "SortingChangedEvent"));

      // Menu order is fixed by the order of these Add calls. The entries built by CreateMenuItem
      // mirror the element of the same name in the name scope rather than the data context.
      var contextMenu = new ContextMenu();
      dataGrid.ContextMenu = contextMenu;
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "tuneValueMenuItem"));
      contextMenu.Items.Add(new Separator());
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "cutMenuItem"));
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "copyMenuItem"));
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "pasteMenuItem"));
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "deleteMenuItem"));
      contextMenu.Items.Add(new Separator());
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "findMenuItem"));
      contextMenu.Items.Add(new Separator());
      // Only the move-up and move-down entries get an icon, each bound to the Source of an image
      // found by name.
      var moveUpMenuItem = CreateMenuItem(serviceProvider, "moveUpMenuItem");
      moveUpMenuItem.Icon = CreateIcon(serviceProvider, "#moveUpImage.Source");
      contextMenu.Items.Add(moveUpMenuItem);
      var moveDownMenuItem = CreateMenuItem(serviceProvider, "moveDownMenuItem");
      moveDownMenuItem.Icon = CreateIcon(serviceProvider, "#moveDownImage.Source");
      contextMenu.Items.Add(moveDownMenuItem);
      contextMenu.Items.Add(new Separator());
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "unsortMenuItem"));
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "captureSortMenuItem"));
      contextMenu.Items.Add(new Separator());
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "selectAllMenuItem"));
      contextMenu.Items.Add(CreateMenuItem(serviceProvider, "unselectMenuItem"));
      contextMenu.Items.Add(new Separator());
      // The column-visibility submenu takes its header, items and command from ColumnsMenuItem,
      // and the columnVisibility class lets styles target it.
      var columnsMenuItem = new MenuItem();
      columnsMenuItem.Classes.Add("columnVisibility");
      columnsMenuItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, CreateBinding(serviceProvider, "#ColumnsMenuItem.Header"));
      columnsMenuItem.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(serviceProvider, "#ColumnsMenuItem.ItemsSource"));
      columnsMenuItem.Bind(MenuItem.CommandProperty, CreateBinding(serviceProvider, "#ColumnsMenuItem.Command"));
      contextMenu.Items.Add(columnsMenuItem);

      // Matches cells with the Current class inside a selected row. Only the value column adds
      // that class, so only value cells in selected rows take their foreground from
      // CurrentValueCellForeground.
      var currentCellStyle = new Style(selector => selector.OfType<DataGridRow>().Class(":selected").Descendant().OfType<DataGridCell>().Class("Current"));
      currentCellStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, CreateBinding(serviceProvider, "CurrentValueCellForeground")));
      dataGrid.Styles.Add(currentCellStyle);

      // Arguments are header text, binding path, minimum width, visibility index and header
      // builder; the index equals the column's position in Columns.
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "IP", "IPAddress", 80, 0, Build_5));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "Control", "Control", 80, 1, Build_6));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "Full name", "FullName", 80, 2, Build_7));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "Category", "Category", 80, 3, Build_8));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "Block", "BlockName", 80, 4, Build_9));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "Field", "FieldName", 80, 5, Build_10));
      // The tunable column has a narrow 16-unit minimum width and extra-bold text.
      var tunableColumn = CreateTextColumn(serviceProvider, "*", "Tunable", 16, 6, Build_11);
      tunableColumn.FontWeight = FontWeight.ExtraBold;
      dataGrid.Columns.Add(tunableColumn);

      // The value column is the only editable and the only unsortable column. Its auto width is
      // clamped, so content measuring 500 is shown at 300 and content measuring 50 at 120.
      var valueColumn = new DataGridTemplateColumn
      {
        Header = "Value",
        IsReadOnly = false,
        CanUserSort = false,
        Width = DataGridLength.Auto,
        MinWidth = 120,
        MaxWidth = 300
      };
      valueColumn.CellStyleClasses.Add("Current");
      // Index 7 keeps the numbering contiguous between the tunable column at 6 and the low-range
      // column at 8.
      BindColumnVisibility(serviceProvider, valueColumn, 7);
      valueColumn.HeaderTemplate = CreateHeaderTemplate(serviceProvider, Build_12);
      // The display template and the editing template are separate, and the grid swaps to the
      // second one while a value cell is being edited.
      valueColumn.CellTemplate = CreateTemplate(serviceProvider, Build_13);
      valueColumn.CellEditingTemplate = CreateTemplate(serviceProvider, Build_14);
      dataGrid.Columns.Add(valueColumn);

      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "Low", "LowRange", 80, 8, Build_15));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "High", "HighRange", 80, 9, Build_16));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "R", "ReadAccessLevel", 20, 10, Build_17));
      dataGrid.Columns.Add(CreateTextColumn(serviceProvider, "W", "WriteAccessLevel", 20, 11, Build_18));

      ((ISupportInitialize)dataGrid).EndInit();
      return dataGrid;
    }

    /// <summary>
    /// The path is resolved by reflection when the binding attaches. Mode stays Default and no
    /// converter is applied unless the caller passes one.
    /// </summary>
    private static Binding CreateBinding(IServiceProvider serviceProvider, string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null)
    {
      var extension = new ReflectionBindingExtension(path) { Mode = mode, Converter = converter };
      return extension.ProvideValue(serviceProvider);
    }

    private static EventTriggerBehavior CreateEventCommandTrigger(IServiceProvider serviceProvider, string eventName, string commandPath)
    {
      // The event name and the command action are set between BeginInit and EndInit so the trigger
      // attaches to the event once it is complete.
      var trigger = new EventTriggerBehavior();
      ((ISupportInitialize)trigger).BeginInit();
      trigger.EventName = eventName;
      var action = new InvokeCommandAction();
      action.Bind(InvokeCommandAction.CommandProperty, CreateBinding(serviceProvider, commandPath));
      trigger.Actions.Add(action);
      ((ISupportInitialize)trigger).EndInit();
      return trigger;
    }

    /// <summary>
    /// A path such as #copyMenuItem.Header binds to a property of the named element copyMenuItem,
    /// so header, enabled state, command and key gesture all follow that element.
    /// </summary>
    private static MenuItem CreateMenuItem(IServiceProvider serviceProvider, string sourceName)
    {
      var menuItem = new MenuItem();
      menuItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, CreateBinding(serviceProvider, $"#{sourceName}.Header"));
      menuItem.Bind(InputElement.IsEnabledProperty, CreateBinding(serviceProvider, $"#{sourceName}.IsEnabled"));
      menuItem.Bind(MenuItem.CommandProperty, CreateBinding(serviceProvider, $"#{sourceName}.Command"));
      menuItem.Bind(MenuItem.InputGestureProperty, CreateBinding(serviceProvider, $"#{sourceName}.InputGesture"));
      return menuItem;
    }

    private static Image CreateIcon(IServiceProvider serviceProvider, string sourcePath)
    {
      var image = new Image();
      image.Bind(Image.SourceProperty, CreateBinding(serviceProvider, sourcePath));
      return image;
    }

    /// <summary>
    /// Every text column is read-only with auto width. Only the minimum width, header, path,
    /// visibility slot and header builder vary between calls.
    /// </summary>
    private static DataGridTextColumn CreateTextColumn(IServiceProvider serviceProvider, string header, string path, double minWidth, int visibilityIndex, Func<IServiceProvider, object> headerBuilder)
    {
      var column = new DataGridTextColumn
      {
        Header = header,
        Binding = CreateBinding(serviceProvider, path),
        IsReadOnly = true,
        Width = DataGridLength.Auto,
        MinWidth = minWidth
      };
      BindColumnVisibility(serviceProvider, column, visibilityIndex);
      column.HeaderTemplate = CreateHeaderTemplate(serviceProvider, headerBuilder);
      return column;
    }

    /// <summary>
    /// The converter turns the descriptor at the given slot into the column's visibility; index 7,
    /// for example, reads ColumnVisibilityDescriptors[7].
    /// </summary>
    private static void BindColumnVisibility(IServiceProvider serviceProvider, DataGridColumn column, int index)
    {
      column.Bind(DataGridColumn.IsVisibleProperty, CreateBinding(serviceProvider, $"ColumnVisibilityDescriptors[{index}]", converter: ColumnVisibilityConverter.IsVisible));
    }

    /// <summary>
    /// The builder is wrapped in a deferred factory, so header content is created from it when the
    /// template is applied rather than at this point.
    /// </summary>
    private static DataTemplate CreateHeaderTemplate(IServiceProvider serviceProvider, Func<IServiceProvider, object> builder)
    {
      // Column headers carry the header string, so the template matches string content.
      return new DataTemplate
      {
        DataType = typeof(string),
        Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(builder, serviceProvider)
      };
    }

    /// <summary>
    /// Cell templates are typed to PanelParameterViewModel, so they apply to rows whose item is of
    /// that type.
    /// </summary>
    private static DataTemplate CreateTemplate(IServiceProvider serviceProvider, Func<IServiceProvider, object> builder)
    {
      return new DataTemplate
      {
        DataType = typeof(PanelParameterViewModel),
        Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(builder, serviceProvider)
      };
    }
  }
}
