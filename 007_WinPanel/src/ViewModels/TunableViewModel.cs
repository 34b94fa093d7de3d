using System;
using System.Reactive;

using Avalonia.Media;
using ReactiveUI;

namespace WinPanel.ViewModels {
    public class TunableViewModel : ViewModelBase {
        private const string GEAR = "⚙";
        private readonly Tunable _tunable;
        private readonly Action? _onEdited;
        public bool IsModified => _tunable.Modified;
        /// <summary>
        /// A gear marker is shown for modified tunables, and the list view model uses it as the
        /// tab's Modified marker.
        /// </summary>
        public string Modified => IsModified ? GEAR : string.Empty;
        public bool HasError => _tunable.Errors.Count > 0;
        public bool HasWarning => _tunable.Warnings.Count > 0;
        public string Error {
            get {
                // Errors show "X" and warnings append "!", so a tunable with both shows "X!".
                var state = HasError ? "X" : string.Empty;
                if(HasWarning) state += "!";
                return state;
            }
        }
        public string? ErrorFlyOutText {
            get {
                string? text = null;
                // The line number, errors and warnings each form a section, separated by blank
                // lines. Error and Warning headings become plural when there is more than one
                // entry.
                if(_tunable.LineNumber.HasValue) {
                    text = $"Tunable File Line number: {_tunable.LineNumber}";
                }
                if(HasError) {
                    if(text != null) text += "\n\n";
                    text += (_tunable.Errors.Count > 1 ? "Errors" : "Error") + ":\n" + string.Join("\n", _tunable.Errors);
                }
                if(HasWarning) {
                    if(text != null) text += "\n\n";
                    text += (_tunable.Warnings.Count > 1 ? "Warnings" : "Warning") + ":\n" + string.Join("\n", _tunable.Warnings);
                }
                // A plain row with nothing to report gets a placeholder. A comparison row with
                // nothing to report returns null.
                if(text == null && !IsComparison) text = "<Tunable File Line number: <not saved to file>";
                return text;
            }
        }
        public string Type => _tunable.Type.ToString();
        public string? FullName => _tunable.EscapedName;
        public string Category => _tunable.Category ?? string.Empty;
        public string BlockName => _tunable.BlockName ?? string.Empty;
        public string FieldName => _tunable.FieldName ?? string.Empty;
        /// <summary>
        /// An "X" here marks a current value flagged by HasErrorEsc, whose first character the
        /// CurrentValue getter drops for display.
        /// </summary>
        public string CurrentValueError => TC2_0_File.HasErrorEsc(_tunable.CurrentValue) ? "X" : string.Empty;
        public virtual string CurrentValue {
            get {
                if(_tunable.CurrentValue == null) return string.Empty;
                if(TC2_0_File.HasErrorEsc(_tunable.CurrentValue)) {
                    string CurrentValue = _tunable.CurrentValue;
                    // Drops the first character, the marker HasErrorEsc recognises, and shows the
                    // rest of the value.
                    return CurrentValue.Substring(1, CurrentValue.Length - 1);
                } else return _tunable.CurrentValue;
            }
        }
        public virtual string InitialValue => _tunable.InitialValue ?? string.Empty;
        public virtual string Low => _tunable.LowValue ?? string.Empty;
        public virtual string High => _tunable.HighValue ?? string.Empty;
        /// <summary>
        /// Plain rows keep these defaults: no comparison colour, empty "2" columns and a light grey
        /// value cell.
        /// </summary>
        public virtual bool IsComparison => false;
        public virtual string CurrentValueCellBackgound => "LightGray";
        public virtual string CurrentValueCellForeground => "Black";
        public virtual string DifferenceType => string.Empty;
        public virtual IBrush? ComparisonColor => null;
        public virtual string CurrentValue2Error => string.Empty;
        public virtual string CurrentValue2 => string.Empty;
        public virtual string InitialValue2 => string.Empty;
        public virtual string Low2 => string.Empty;
        public virtual string High2 => string.Empty;
        /// <summary>
        /// A read-only comparison row. The base constructor gets no edit callback, so these rows
        /// never report edits to their tab.
        /// </summary>
        public class Comparison : TunableViewModel {
            private readonly Tunable? _tunable2 ;
            public override Tunable? Tunable2 => _tunable2;
            public override bool IsDeletion { get; }
            /// <summary>
            /// For Added rows the tunable comes from the comparand, so its values are hidden from
            /// the baseline columns and shown in the "2" columns.
            /// </summary>
            public override string CurrentValue => _isAddition ? string.Empty : base.CurrentValue;
            public override string InitialValue => _isAddition ? string.Empty : base.InitialValue;
            public override string Low => _isAddition ? string.Empty : base.Low;
            public override string High => _isAddition ? string.Empty : base.High;
            public override bool IsComparison => true;
            public override string CurrentValueCellBackgound => string.Empty;
            public override string CurrentValueCellForeground => string.Empty;
            public override string DifferenceType { get; }
            public override IBrush? ComparisonColor { get; }
            public override string CurrentValue2Error { get; }
            public override string CurrentValue2 { get; }
            public override string InitialValue2 { get; }
            public override string Low2 { get; }
            public override string High2 { get; }
            private readonly bool _isAddition = false;
            /// <summary>
            /// Each factory clones its inputs, so comparison rows never share Tunable instances
            /// with the lists being compared.
            /// </summary>
            public static Comparison CreateDifference(Tunable tunable1, Tunable tunable2) => new(tunable1.Clone(), tunable2.Clone());
            public static Comparison CreateDeletion(Tunable tunable) => new(tunable.Clone(), null, true);
            /// <summary>
            /// Whether a row without a second tunable counts as Deleted or Added depends only on
            /// the isDeletion flag.
            /// </summary>
            public static Comparison CreateAddition(Tunable tunable) => new(tunable.Clone(), null);
            private Comparison(Tunable tunable1, Tunable? tunable2, bool isDeletion = false) : base(tunable1,null) {
                _tunable2 = tunable2;
                IsDeletion = isDeletion;
                if(tunable2 == null) {
                    if(IsDeletion) {
                        DifferenceType = "Deleted";
                        ComparisonColor = Brushes.Coral;
                        CurrentValue2 = string.Empty;
                        InitialValue2 = string.Empty;
                        Low2 = string.Empty;
                        High2 = string.Empty;
                    } else {
                        DifferenceType = "Added";
                        ComparisonColor = Brushes.LightGreen;
                        // An Added row copies the comparand tunable's values into the "2" columns.
                        CurrentValue2 = tunable1.CurrentValue ?? string.Empty;
                        InitialValue2 = tunable1.InitialValue ?? string.Empty;
                        Low2 = tunable1.LowValue ?? string.Empty;
                        High2 = tunable1.HighValue ?? string.Empty;
                        _isAddition = true;
                    }
                } else {
                    DifferenceType = "Different";
                    ComparisonColor = Brushes.Yellow;
                    CurrentValue2 = tunable2.CurrentValue ?? string.Empty;
                    InitialValue2 = tunable2.InitialValue ?? string.Empty;
                    Low2 = tunable2.LowValue ?? string.Empty;
                    High2 = tunable2.HighValue ?? string.Empty;
                }
                // The comparand value gets the same error-marker handling as the primary value:
                // "X" is flagged and the first character is stripped.
                if(TC2_0_File.HasErrorEsc(CurrentValue2)) {
                    CurrentValue2Error = "X";
                    var CurrentValue2 = this.CurrentValue2;
                    this.CurrentValue2 = CurrentValue2.Substring(1, CurrentValue2.Length - 1);
                } else {
                    CurrentValue2Error = string.Empty;
                }
            }
        }
        public TunableViewModel(Tunable tunable, Action? onEdited = null) {
            _tunable = tunable;
            _onEdited = onEdited;
        }
        public Tunable Tunable => _tunable;
        public virtual Tunable? Tunable2 => null;
        public virtual bool IsDeletion => false;
        public void SetCurrentValue(string value) {
            // A null value is stored as an empty string. The error, flyout and modified displays
            // are then refreshed before the owner is notified.
            _tunable.SetCurrentValue(value ?? string.Empty);
            this.RaisePropertyChanged(nameof(ErrorFlyOutText));
            this.RaisePropertyChanged(nameof(Error));
            this.RaisePropertyChanged(nameof(Modified));
            _onEdited?.Invoke();
        }
        public override string ToString() => $"{nameof(TunableViewModel)} {Category}.{BlockName}.{FieldName}";
    }
}
