  /*
   * Backs one tab of the datalog configuration editor: it wraps a DatalogCfg model and keeps a
   * parallel collection of row view models in the same order, so adds, inserts, removals and moves
   * are applied to both. Edits go through OnEdited, which marks the tab as edited (shown as " *"
   * in TabTitle), re-runs the model's duplicate check and recomputes the tab's Error and Warning
   * markers; a completed Save clears the mark. The selection list and the grid come from the
   * DatalogCfgWindowViewModel and DatalogCfgDataGrid singletons, and paste and move refuse to run
   * while the grid is sorted.
   */
  using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using WinPanel.Models;
using WinPanel.Views;
using Thickness = Avalonia.Thickness;

namespace WinPanel.ViewModels
{
	public class DatalogCfgViewModel : ViewModelBase
	{
		public static Thickness TabStackMargin => Platform.IsLinux ? TAB_STACK_MARGIN_LINUX : TAB_STACK_MARGIN_WINDOWS;
		private static readonly Thickness TAB_STACK_MARGIN_WINDOWS = new (0);
		private static readonly Thickness TAB_STACK_MARGIN_LINUX   = new (0, 4, 0, 0);

		private const string NEW = "new";
		/// <summary>
		/// Shared by all tabs, so new tabs are numbered "new 1", "new 2" and so on.
		/// </summary>
		private static int _newCfgCount = 0;

		public string? Error   { get; private set; }
		public string? Warning { get; private set; }

		private readonly DatalogCfg _cfg;

		public string TabTitle
		{
			get
			{
				var s = Name ?? string.Empty;
				if (IsEdited)
					s += " *";
				return s;
			}
		}

		public string  FileNameLabel => _cfg.FileName ?? "<not saved>";
		public string? FileName      => _cfg.FileName;

		public string? Name => _cfg.Name;

		public string? Revision
		{
			get => _cfg.Revision;
			set
			{
				_cfg.Revision = value;
				OnEdited();
				this .RaisePropertyChanged(nameof(RevisionLabelColor));
			}
		}

		/// <summary>
		/// An empty or whitespace revision turns the label red and raises the tab warning.
		/// </summary>
		private bool HasNoRevision => string.IsNullOrWhiteSpace(Revision);

		public string RevisionLabelColor => HasNoRevision ? "Red" : App.IsLightThemeSelected ? "Black" : "LightGray";

		public string? Comments
		{
			get => string.Join('\n', _cfg.Comments);
			set
			{
				// The text box is stored one line per list entry; empty text becomes an empty
				// list.
				_cfg.Comments = string.IsNullOrEmpty(value) ? new List<string>(0) : new List<string>(value.Split('\n'));
				OnEdited();
			}
		}

		public ObservableCollection<DatalogCfgParameterViewModel> DatalogCfgParameterViewModels { get; } = new ObservableCollection<DatalogCfgParameterViewModel>();

		public bool IsEdited { get; private set; } = false;

		public DatalogCfgParameterViewModel? SelectedItem { get; set; }

		public int SelectedIndex { get; set; }

		public bool HasParameter => DatalogCfgParameterViewModels.Count > 0;

		public ReactiveCommand<Unit, Unit> CloseTabCommand        { get; }
		public ReactiveCommand<Unit, Unit> SelectionChangedEvent  { get; }
		public ReactiveCommand<Unit, Unit> SortingChangedEvent    { get; }

		/// <summary>
		/// Builds one row per model parameter in the model's own order, then computes the markers
		/// so a loaded file shows its problems at once.
		/// </summary>
		private DatalogCfgViewModel(DatalogCfg cfg)
		{
			_cfg = cfg;
			foreach (DatalogCfgParameter parameter in _cfg)
				DatalogCfgParameterViewModels.Add(new DatalogCfgParameterViewModel(parameter, this));
			CloseTabCommand        = ReactiveCommand.CreateFromTask(Close);
			SelectionChangedEvent  = ReactiveCommand.Create(SelectionChanged);
			SortingChangedEvent    = ReactiveCommand.Create(SortingChanged);
			Warning                = string.Empty;
			Error                  = string.Empty;
			UpdateAggregates();
		}

		public static DatalogCfgViewModel CreateNew(bool initializeCount)
		{
			if (initializeCount)
				_newCfgCount = 0;
			// The counter is incremented before use, so after a reset the first tab is "new 1".
			return new DatalogCfgViewModel(DatalogCfg.CreateNew($"{NEW} {++_newCfgCount}"));
		}

		/// <summary>
		/// True only for the untouched first new tab: still named "new 1" with no revision,
		/// comments or parameters.
		/// </summary>
		public bool IsInitial => Name == "new 1" && HasNoRevision && string.IsNullOrEmpty(Comments) && DatalogCfgParameterViewModels.Count == 0;

		public static bool CanClose => DatalogCfgWindowViewModel.Instance.CanCloseCfg;

		private async Task Close()
		{
			await DatalogCfgWindowViewModel.Instance.CloseCfg(this);
		}

		public static DatalogCfgViewModel OpenFile(string fileName, Action<double> setProgress) => new (DatalogCfgFile.Parse(fileName, setProgress));

		public void Save(string? fileName = null)
		{
			try
			{
				_cfg.Save(fileName);
				// Only a completed write clears the tab's edited mark.
				ResetEdited();
			}
			catch (Exception e)
			{
				// On failure the edited mark stays set.
				OkWindow.ShowDispatched("An exception ocurred writing datalog configuration file '" + fileName + "':\n" + e.Message, Message.Category.Error);
			}
		}

		/// <summary>
		/// "!" is set by a missing revision or any row warning, "X" by any row error.
		/// </summary>
		private void UpdateAggregates()
		{
			Warning          = string.Empty;
			Error            = string.Empty;
			if (HasNoRevision)
				Warning = "!";

			foreach (var parameter in DatalogCfgParameterViewModels)
			{
				if (parameter.HasWarning)
					Warning = "!";
				if (parameter.HasError)
					Error   = "X";
			}
			this.RaisePropertyChanged(nameof(Warning));
			this.RaisePropertyChanged(nameof(Error));
		}

		public bool CheckSidSelected { get; set; }

		public void CheckSid()
		{
			foreach (var parameter in DatalogCfgParameterViewModels)
				parameter.CheckSid();

			UpdateAggregates();
		}

		public void AddParameters(List<string> parameterNames)
		{
			parameterNames.ForEach(pn =>
			{
				var p = new DatalogCfgParameter(false, pn, pn);
				_cfg.Add(p);
				DatalogCfgParameterViewModels.Add(new DatalogCfgParameterViewModel(p, this));
			});
			OnEdited();
		}

		public void Paste(List<DatalogCfgParameter> parameters, string operationName = "paste")
		{
			// Refused while sorted because the displayed order would not match the model order.
			// Pasted parameters are cloned, so pasting the same list twice yields separate
			// objects.
			if (DatalogCfgDataGrid.Instance == null)
				return; // avoids silly warning in third check!

			if (DatalogCfgDataGrid.Instance.IsSorted)
			{
				OkWindow.ShowDispatched($"Cannot {operationName} into sorted list.\nPlease unsort list or capture current sort to enable {operationName}.", Message.Category.Info, DatalogCfgWindow.Instance);
				return;
			}

			// With no selection the clones are appended, the grid scrolls to the last one and the
			// appended range is selected.
			if (SelectedItem == null)
			{
				var c = DatalogCfgParameterViewModels.Count;
				parameters.ForEach(p =>
				{
					var clone = p.Clone();
					_cfg.Add(clone);
					DatalogCfgParameterViewModels.Add(new DatalogCfgParameterViewModel(clone, this));
				});
				DatalogCfgDataGrid.Instance?.DispatchScrollIntoView(DatalogCfgParameterViewModels.Last());
				SelectItems(c, DatalogCfgParameterViewModels.Count);
			}
			else
			{
				// Otherwise they go in before the selected row in their given order: with the
				// selection at 3 and two parameters, they take 3 and 4, the old row moves to 5,
				// and rows 3 and 4 end up selected.
				var idx = DatalogCfgParameterViewModels.IndexOf(SelectedItem);
				var i2  = idx;
				parameters.ForEach(p =>
				{
					var clone = p.Clone();
					_cfg.Insert(idx, clone);
					DatalogCfgParameterViewModels.Insert(idx, new DatalogCfgParameterViewModel(clone, this));
					++idx;
				});
				SelectItems(i2, idx);
			}
			DatalogCfgWindowViewModel.Instance.RaisePropertyChanged(nameof(HasParameter));
			OnEdited();
		}

		public void Delete()
		{
			if (SelectedItems == null)
				return;

			// Copies the selection first so rows are not removed while the selection list is being
			// iterated.
			var items = new List<DatalogCfgParameterViewModel>(SelectedItems.Count);
			foreach (DatalogCfgParameterViewModel item in SelectedItems)
				items.Add(item);
			items.ForEach(item =>
			{
				DatalogCfgParameterViewModels.Remove(item);
				_cfg                  .Remove(item.Parameter);
			});
			OnEdited();
			if (!HasParameter)
				DatalogCfgWindowViewModel.Instance.RaisePropertyChanged(nameof(HasParameter));
		}

		/// <summary>
		/// Finds the lowest and highest selected row and succeeds only for an unsorted, non-empty,
		/// contiguous selection: rows 2, 3, 4 give a span of 2 for 3 items and pass, while rows 2
		/// and 4 give a span of 2 for 2 items and fail. Any exception counts as no move.
		/// </summary>
		private bool CheckMove(out int idx1, out int idx2)
		{
			idx1 = DatalogCfgParameterViewModels.Count;
			idx2 = -1;
			try
			{
				if (DatalogCfgDataGrid.Instance == null)
					return false;

				// don't move if sorted
				if (DatalogCfgDataGrid.Instance.IsSorted)
					return false;

				// don't move if nothing is selected
				var selectedItems = SelectedItems;
				if (selectedItems == null)
					return false;
				if (selectedItems.Count == 0)
					return false;

				// find the selected range
				foreach (var obj in selectedItems)
				{
					var i = DatalogCfgParameterViewModels.IndexOf((DatalogCfgParameterViewModel)obj);
					idx1 = Math.Min(idx1, i);
					idx2 = Math.Max(idx2, i);
				}

				if (idx2 - idx1 >= selectedItems.Count)
					return false; // selected items are not contiguous, must be sorting on item view

				return true;
			}
			catch
			{
				return false;
			}
		}

		private bool CheckMoveUp(out int idx1, out int idx2)
		{
			if (!CheckMove(out idx1, out idx2))
				return false;

			// don't move up if the top item is selected
			if (idx1 < 1)
				return false;

			return true;
		}

		public bool CanMoveUp { get { return CheckMoveUp(out var _, out var _); } }

		public void MoveUp()
		{
			if (!CheckMoveUp(out var idx1, out var idx2))
				return;

			// move the item above the selected range down one, raising all items in the selected range up one
			var p = DatalogCfgParameterViewModels[idx1 - 1];
			DatalogCfgParameterViewModels.RemoveAt(idx1 - 1);
			DatalogCfgParameterViewModels.Insert(idx2, p);

			_cfg.Move(idx1 - 1, idx2);

			// re-select items
			SelectItems(idx1 - 1, idx2);
			ScrollToCurrent();
			OnEdited();
		}

		private bool CheckMoveDown(out int idx1, out int idx2)
		{
			if (!CheckMove(out idx1, out idx2))
				return false;

			// don't move if the bottom item is selected
			if (idx2 > DatalogCfgParameterViewModels.Count - 2)
				return false;

			return true;
		}

		public bool CanMoveDown { get { return CheckMoveDown(out var _, out var _); } }

		public void MoveDown()
		{
			if (!CheckMoveDown(out var idx1, out var idx2))
				return;

			// move the item below the selected range up one, lowering all items in the selected range down one
			var p = DatalogCfgParameterViewModels[idx2 + 1];
			DatalogCfgParameterViewModels.RemoveAt(idx2 + 1);
			DatalogCfgParameterViewModels.Insert(idx1    , p);

			_cfg.Move(idx2 + 1, idx1);

			// re-select items
			SelectItems(idx1 + 1, idx2 + 2);
			ScrollToCurrent();
			OnEdited();
		}

		/// <summary>
		/// The selection list belongs to the window view model, not to this tab.
		/// </summary>
		private static IList? SelectedItems => DatalogCfgWindowViewModel.SelectedItems;

		private void SelectionChanged()
		{
			this.RaisePropertyChanged(nameof(SelectedItem));
			DatalogCfgWindowViewModel.Instance.SelectionChanged();
		}

		/// <summary>
		/// Selects the half-open range from idx1 up to but not including idx2; the first row goes
		/// through SelectItem so it becomes SelectedItem.
		/// </summary>
		private void SelectItems(int idx1, int idx2)
		{
			if (SelectedItems == null)
				return;
			SelectedItems.Clear();
			SelectItem(DatalogCfgParameterViewModels[idx1]);
			for (var i = idx1 + 1; i < idx2; ++i)
				SelectedItems.Add(DatalogCfgParameterViewModels[i]);
		}

		public void SelectItem(DatalogCfgParameterViewModel item)
		{
			SelectedItem = item;
			this.RaisePropertyChanged(nameof(SelectedItem));
		}

		private void SortingChanged() => DatalogCfgWindowViewModel.Instance.SortingChanged();

		/// <summary>
		/// Searches rows in the grid's displayed order through getParameter, selecting and
		/// scrolling to the first match. With 10 rows and row 4 selected, a forward search checks 5
		/// to 9 and then, when wrapping, 0 to 4; a backward search checks 3 to 0, then 9 to 4. With
		/// nothing selected, a backward search starts at the last row. If nothing matches, the
		/// message is shown.
		/// </summary>
		public async void Find(Predicate<DatalogCfgParameterViewModel> isMatch, bool wrapAround, bool previous, Func<int, object?> getParameter, Action scrollToCurrent, string notFoundMessage)
		{
			bool sc(int i)
			{
				if (getParameter(i) is DatalogCfgParameterViewModel parameter)
				{
					if (isMatch(parameter))
					{
						SelectedItem = parameter;
						this    .RaisePropertyChanged(nameof(SelectedItem));
						scrollToCurrent();
						return true;
					}
				}
				return false;
			}

			if (previous)
			{
				var startIdx = (SelectedIndex < 0 ? DatalogCfgParameterViewModels.Count : SelectedIndex) - 1;
				for (var i = startIdx; i  > -1            ; --i)
				{
					if (sc(i))
						return;
				}
				if (wrapAround)
					for (var i = DatalogCfgParameterViewModels.Count - 1; i > startIdx ; --i)
					{
						if (sc(i))
							return;
					}
			}
			else
			{
				var startIdx = SelectedIndex + 1;
				for (var i = startIdx; i  < DatalogCfgParameterViewModels.Count; ++i)
				{
					if (sc(i))
						return;
				}
				if (wrapAround)
					for (var i = 0              ; i < startIdx                      ; ++i)
					{
						if (sc(i))
							return;
					}
			}
			await OkWindow.ShowAsync(notFoundMessage, Message.Category.Info, FindDatalogCfgWindow.Instance);
		}

		/// <summary>
		/// Reads the rows in displayed order, rebuilds model and collection in that order and
		/// clears the grid's sorting, so the sort becomes the stored order and paste and move work
		/// again.
		/// </summary>
		public void CaptureSort(Func<int, object?> getParameter)
		{
			var parameters = new List<DatalogCfgParameterViewModel>(DatalogCfgParameterViewModels.Count);

			for (var i = 0; i < DatalogCfgParameterViewModels.Count; ++i)
				if (getParameter(i) is DatalogCfgParameterViewModel pvm)
					parameters.Add(pvm);

			_cfg.Clear();
			DatalogCfgParameterViewModels.Clear();
			DatalogCfgDataGrid.Instance?.SetSorting(null);

			parameters.ForEach(pvm =>
			{
				_cfg.Add(pvm.Parameter);
				DatalogCfgParameterViewModels.Add(pvm);
			});
			// Sets the edited mark directly rather than through OnEdited.
			IsEdited = true;
			this.RaisePropertyChanged(nameof(TabTitle));			
		}

		public void ScrollToCurrent()
		{
			if (SelectedItem == null)
				return;
			DatalogCfgDataGrid.Instance?.DispatchScrollIntoView(SelectedItem);
		}

		/// <summary>
		/// The duplicate check must run before each row's Error is raised so the rows read the
		/// updated model errors.
		/// </summary>
		public void OnEdited()
		{
			IsEdited = true;
			_cfg.CheckDuplicates();
			foreach (var parameter in DatalogCfgParameterViewModels)
			{
				parameter.RaisePropertyChanged(nameof(DatalogCfgParameterViewModel.Error));
			}
			this       .RaisePropertyChanged(nameof(TabTitle));
			UpdateAggregates();
		}

		private void ResetEdited()
		{
			IsEdited = false;
			this     .RaisePropertyChanged(nameof(TabTitle));
		}
	}
}
