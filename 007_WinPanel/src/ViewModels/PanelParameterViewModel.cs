/*
 * Wraps one shared PanelParameter as a grid row that shows its live value and lets the user edit,
 * write or spin it. The constructor subscribes ValueChanged to the parameter, and Dispose removes
 * that handler, so callers must dispose a row before dropping it. Value, Error and ErrorColor are
 * computed from the parameter on every read, so raising their notifications is enough to refresh
 * them. The EditValue setter and ValueChanged both raise the button notifications. That keeps the
 * write and spin buttons consistent with the typed text and the live value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Timers;
using WinPanel.Views;

namespace WinPanel.ViewModels
{
    public class PanelParameterViewModel : ViewModelBase
    {

        #region Properties

        /// <summary>
        /// EditValuePadding picks one of these by platform: Linux gets a top padding of 8 and other
        /// platforms get 5.
        /// </summary>
        static readonly Thickness EDIT_VALUE_PADDING_WINDOWS = new Thickness(0, 5, 0, 0);
        static readonly Thickness EDIT_VALUE_PADDING_LINUX = new Thickness(0, 8, 0, 0);

        public static Thickness EditValuePadding => Platform.IsLinux ? EDIT_VALUE_PADDING_LINUX : EDIT_VALUE_PADDING_WINDOWS;
        #endregion

        #region Fields

        private string _editValue;
        private bool _hasValidEditValue = false;

        public string IPAddress { get; private set; }
        public string Control { get; private set; }
        public string FullName { get; }
        public string Category { get; }
        public string BlockName { get; }
        public string FieldName { get; }
        public bool IsTunable { get; }
        public string Tunable { get; }

        /// <summary>
        /// A suspended parameter shows "X" even without an error, and ErrorColor then shows it dark
        /// gray instead of red.
        /// </summary>
        public string Error => HasError || IsSuspended ? "X" : string.Empty;
        public string ErrorColor => IsSuspended ? "DarkGray" : "Red";
        public string Value => IsSuspended ? "<Unknown>" : Parameter.ValueString;
        public string LowRange { get; }
        public string HighRange { get; }
        public string ReadAccessLevel { get; }
        public string WriteAccessLevel { get; }

        public string? EditValue
        {
            get => _editValue;
            // Validity is cached here because WriteButtonEnabled and WriteEditValue read it. It is
            // computed before the notifications so bindings see the new state.
            set
            {
                _editValue = value;
                _hasValidEditValue = Parameter.IsValid(_editValue);
                this.RaisePropertyChanged("EditValue");

                // For efficiency's sake, only update what is necessary
                this.RaisePropertyChanged("WriteButtonVisible");
                this.RaisePropertyChanged("WriteButtonEnabled");
                this.RaisePropertyChanged("SlowSpinButtonVisible");
                this.RaisePropertyChanged("FastSpinButtonVisible");
            }
        }

        /// <summary>
        /// False when either side is null. Example: Value "10" and EditValue "12" give true, which
        /// shows the write button and hides both spin buttons.
        /// </summary>
        private bool HasDifferentEditValue => Value is not null && EditValue is not null && Value != EditValue;

        /// <summary>
        /// For a spinnable parameter the write button and the spin buttons take turns: write
        /// appears only once the edit differs, spin otherwise. A parameter that cannot spin always
        /// shows write.
        /// </summary>
        public bool WriteButtonVisible => !Parameter.CanSpin || HasDifferentEditValue;
        public bool WriteButtonEnabled => HasDifferentEditValue && _hasValidEditValue && !HasError;
        public bool SlowSpinButtonVisible => Parameter.CanSpin && !HasDifferentEditValue && !HasError;
        public bool FastSpinButtonVisible => Parameter.CanSpinFast && SlowSpinButtonVisible && !HasError;
        public string CurrentValueCellForeground => IsTunable ? "Yellow" : string.Empty;

        public PanelParameter Parameter { get; }

        private bool HasError => Parameter.Error is not null;
        public bool CanTune => IsTunable && !HasError && !IsSuspended;

        private bool IsSuspended => Parameter.IsSuspended;
        #endregion

        #region Constructor

        public PanelParameterViewModel(string ipAddress, string controlId, PanelParameter parameter)
        {
            // Do not make a copy of the parameter as we want to see the shared value, not a snapshot.
            Parameter = parameter;
            Parameter.ValueChanged += ValueChanged;

            IPAddress = ipAddress;
            Control = controlId;
            FullName = parameter.FullName;

            (string? cat, string? blk, string? fld) = parameter.GetCatBlockField();
            Category = cat ?? string.Empty;
            BlockName = blk ?? string.Empty;
            FieldName = fld ?? string.Empty;

            IsTunable = Parameter.IsTunable;
            Tunable = Parameter.IsTunable ? "*" : string.Empty;     // Hide/show the tunable column
            Tunable = String.Empty;
            // The final tunable marker is "*" for tunable list parameters, "^*" for other tunable
            // ones, and empty otherwise.
            if (Parameter.IsTunable)
            {
                Tunable = Parameter.IsTunableListParameter ? "*" : "^*";
            }
            LowRange = Parameter.Minimum?.ToString() ?? string.Empty;
            HighRange = Parameter.Maximum?.ToString() ?? string.Empty;

            ReadAccessLevel = Parameter.ReadAccessLevel?.ToString() ?? string.Empty;
            WriteAccessLevel = Parameter.WriteAccessLevel?.ToString() ?? string.Empty;
        }
        #endregion

        #region Methods

        public void Dispose()
        {
            Parameter.ValueChanged -= ValueChanged;
        }

        /// <summary>
        /// Suspension changes Error, ErrorColor and Value, so refreshing reuses the value-change
        /// path.
        /// </summary>
        public void UpdateSuspension() => ValueChanged();

        private void ValueChanged()
        {
            this.RaisePropertyChanged("Error");
            this.RaisePropertyChanged("ErrorColor");
            this.RaisePropertyChanged("Value"); // Could be disabled if error or if suspended

            // Do not update the edit value if we're not tunable
            if(!CanTune) return;

            // Update (reset) the edit value if we may have changed the value.
            // Do not update if the value did not change as it may re-initialize the control and prevent typing.
            if (Value != EditValue)
            {
                // The setter already raises the button notifications, so returning here avoids
                // raising them twice.
                EditValue = Value;
                return;
            }

            // For efficiency's sake, only update what is necessary
            this.RaisePropertyChanged("WriteButtonVisible");
            this.RaisePropertyChanged("WriteButtonEnabled");
            this.RaisePropertyChanged("SlowSpinButtonVisible");
            this.RaisePropertyChanged("FastSpinButtonVisible");
        }

        public void UpdateIPAddress(string ipAddress)
        {
            if (IPAddress != ipAddress)
            {
                IPAddress = ipAddress;
                this.RaisePropertyChanged("IPAddress");
            }
        }

        public void UpdateControlID(string controlID)
        {
            if (Control != controlID)
            {
                Control = controlID;
                this.RaisePropertyChanged("Control");
            }
        }

        public void StartEdit()
        {
            EditValue = Value;
            this.RaisePropertyChanged("EditValue");
        }

        /// <summary>
        /// Parameter.Validate returns replacement text and an error flag. On error the typed input
        /// is dropped and EditValue takes the returned text. Otherwise the returned text replaces
        /// what was typed.
        /// </summary>
        public void Validate(TextInputEventArgs e)
        {
            if (e.Text is null) return;

            bool hasError;
            string text = Parameter.Validate(e!.Text!, out hasError);
            if (hasError)
            {
                e.Text = string.Empty;
                EditValue = text;
            }
            else
            {
                e.Text = text;
            }
        }

        /// <summary>
        /// Returns without writing when there is no edit text, the parameter is not tunable, or the
        /// text failed validation.
        /// </summary>
        public async void WriteEditValue()
        {
            if (EditValue is null) return;
            if (!IsTunable) return;

            if (!_hasValidEditValue) return;

            try
            {
                Parameter.WriteValue(EditValue);
            }
            catch (Exception error)
            {
                // While the dialog is awaited, ValueChanged may reset EditValue to the live value.
                // The text saved here puts the user's entry back afterwards.
                string s = EditValue;

                await OkWindow.ShowAsync(error.Message, Message.Category.Warning, null);

                // Restore the edit value
                EditValue = s;
            }
        }

        public void SpinValue(SpinDirection direction, bool fast = false)
        {
            // Direction maps to the increase flag of Parameter.SpinValue. Any other enum value
            // does nothing.
            switch (direction)
            {
                case SpinDirection.Increase:
                    Parameter.SpinValue(true, fast);
                    break;
                case SpinDirection.Decrease:
                    Parameter.SpinValue(false, fast);
                    break;
            }
        }

        public override string ToString() => "PanelParameterViewModel " + FullName;

        #endregion
    }

}
