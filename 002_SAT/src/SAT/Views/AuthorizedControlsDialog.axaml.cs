/*
 * Window that displays a list of control board serial numbers and closes when OK is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SAT.Views
{
    public partial class AuthorizedControlsDialog : Window
    {
        public AuthorizedControlsDialog()
        {
            this.InitializeComponent();
            OkButton.Click += (s, e) => { Close(); };

        }

        /// <summary>
        /// Chains to the parameterless constructor so the controls exist before the list is bound.
        /// </summary>
        public AuthorizedControlsDialog(System.Collections.Generic.List<string> serialNumbers) : this()
        {
            ControlBoardSerialNums.ItemsSource = serialNumbers;
        }
    }
}
