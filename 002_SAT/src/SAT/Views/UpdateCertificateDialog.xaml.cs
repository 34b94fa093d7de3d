/*
 * A Yes/No dialog showing a header and a message. It closes with true for Yes and false for No,
 * and that value is the dialog's result for the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views
{
    public class UpdateCertificateDialog : Window
    {
        internal Avalonia.Controls.Label ErrHeader;
        internal Avalonia.Controls.Label ErrMsg;
        internal Avalonia.Controls.Button YesBtn;
        internal Avalonia.Controls.Button NoBtn;

        /// <summary>
        /// Chains to the parameterless constructor first, so the labels are found before their
        /// content is set.
        /// </summary>
        public UpdateCertificateDialog(string errMsg, string errHeader) : this()
        {
            ErrHeader.Content = errHeader;
            ErrMsg.Content = errMsg;
        }

        public UpdateCertificateDialog()
        {
            InitializeComponent();

            // Makes No the default button, so pressing Enter declines.
            NoBtn.IsDefault = true;
        }

        public void YesBtnClick(object sender, RoutedEventArgs e)
        {
            Close(true);
        }
        public void NoBtnClick(object sender, RoutedEventArgs e)
        {
            Close(false);
        }        
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) {
                AvaloniaXamlLoader.Load(this);
            }
            ErrHeader = this.FindControl<Avalonia.Controls.Label>("ErrHeader");
            ErrMsg = this.FindControl<Avalonia.Controls.Label>("ErrMsg");
            YesBtn = this.FindControl<Avalonia.Controls.Button>("YesBtn");
            NoBtn = this.FindControl<Avalonia.Controls.Button>("NoBtn");
        }
    }
}
