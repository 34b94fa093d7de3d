/*
 * A find dialog whose keys drive a TunableWindowViewModel's find-next command. The static Show
 * builds it with a given data context and shows it owned by another window. Each construction
 * stores itself in Instance.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class FindTunableWindow : CenterOwnerWindow
    {
        /// <summary>
        /// Each construction overwrites this, so it holds the most recently created window, which
        /// may already be closed.
        /// </summary>
        public static FindTunableWindow Instance;

        public static void Show(object dataContext, Window owner) => new FindTunableWindow(dataContext).Show(owner);

        public FindTunableWindow()
        {
            InitializeComponent();

            Instance = this;
        }

        FindTunableWindow(object dataContext) : this()
        {
            DataContext = dataContext;

            SetDefaultControl(textToFindTextBox);
        }

        /// <summary>
        /// Null when the data context is another type, so Enter then does nothing.
        /// </summary>
        private TunableWindowViewModel? ViewModel => DataContext as TunableWindowViewModel;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                case Key.Enter:
                    ViewModel?.FindNextCommand.Execute().Subscribe();
                    break;
                case Key.Escape:
                    Close();
                    break;
                case Key.Left:
                case Key.Right:
                    // From the previous button, focus moves to next; from anywhere else, it moves
                    // to previous.
                    if (previousButton.IsFocused) nextButton.Focus(NavigationMethod.Tab);
                    else previousButton.Focus(NavigationMethod.Tab);
                    break;
                default:
                    // Returning here leaves the event unhandled, so other keys keep their default
                    // behaviour.
                    return;
                }

                e.Handled = true;
            }
        }
    }
}
