/*
 * A find dialog for a datalog configuration view model. Show builds a window around the given data
 * context and opens it for an owner, and the constructor loads the XAML and looks up three named
 * controls. Key presses with no modifiers then run the find-next command, close the dialog, or
 * move focus between the two buttons. Each new window replaces the one held in Instance.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public class FindDatalogCfgWindow : CenterOwnerWindow
    {
        public static FindDatalogCfgWindow? Instance;

        internal TextBox textToFindTextBox;
        internal Button nextButton;
        internal Button previousButton;

        public static void Show(object dataContext, Avalonia.Controls.Window owner) 
            => new FindDatalogCfgWindow(dataContext).Show(owner);

        public FindDatalogCfgWindow()
        {
            InitializeComponent(true, true);
            Instance = this;
        }

        /// <summary>
        /// Chains to the parameterless constructor so textToFindTextBox is resolved before
        /// SetDefaultControl uses it.
        /// </summary>
        private FindDatalogCfgWindow(object dataContext) : this()
        {
            DataContext = dataContext;
            SetDefaultControl(textToFindTextBox);
        }

        /// <summary>
        /// Null when DataContext is another type, hence the null-conditional call in OnKeyDown.
        /// </summary>
        private DatalogCfgWindowViewModel ViewModel => DataContext as DatalogCfgWindowViewModel;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.Enter:
                        // Subscribe starts the command's execution, and its result is ignored.
                        ViewModel?.FindNextCommand.Execute().Subscribe();
                        break;
                    case Key.Escape:
                        Close();
                        break;
                    case Key.Left:
                    // Either arrow toggles focus, to Next if Previous is focused and to Previous
                    // otherwise.
                    case Key.Right:
                        if (previousButton.IsFocused)
                            nextButton.Focus(NavigationMethod.Tab);
                        else
                            previousButton.Focus(NavigationMethod.Tab);
                        break;
                    default:
                        // Other keys, and any key pressed with modifiers, stay unhandled and pass
                        // on.
                        return;
                }
                e.Handled = true;
            }
        }

        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            // Resolve control references
            textToFindTextBox = this.FindControl<TextBox>("textToFindTextBox");
            nextButton = this.FindControl<Button>("nextButton");
            previousButton = this.FindControl<Button>("previousButton");
        }
    }
}
