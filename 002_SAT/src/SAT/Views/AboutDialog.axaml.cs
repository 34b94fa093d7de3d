/*
 * Simple window that focuses its OK button once shown and closes when it is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SAT.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();

        
        OkButton.AttachedToVisualTree += (s, e) => OkButton.Focus();
        OkButton.Click += (s, e) => Close();
    }
  
}
