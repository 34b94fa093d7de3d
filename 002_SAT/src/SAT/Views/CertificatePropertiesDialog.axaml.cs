/*
 * Lists certificates in a grid and shows the details of the selected one beside it. The list
 * constructor copies the given certificates into CertList, makes the window its own DataContext so
 * bindings can reach CertList, and preselects the first row. Each selection change refills the
 * detail labels and public-key text from the chosen CertificateWrapper, while a button toggles the
 * public-key box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.ObjectModel;
using Obtanix.Sat;

namespace SAT.Views
{
    public partial class CertificatePropertiesDialog : Window
    {
        public ObservableCollection<CertificateWrapper> CertList { get; } = new ObservableCollection<CertificateWrapper>();

        public CertificatePropertiesDialog()
        {
            this.InitializeComponent();
            OkButton.Click += (s, e) => { Close(); };

        }

        public CertificatePropertiesDialog(System.Collections.Generic.List<CertificateWrapper> certs) : this()
        {
            foreach (var c in certs) CertList.Add(c);
            DataContext = this;
            CertDataGrid.SelectedIndex = 0;
        }

        private void ViewPubKeyButton_Click(object sender, RoutedEventArgs e)
        {
            pub_key.IsVisible=!pub_key.IsVisible;
            // The caption follows the new visibility, so it reads Hide while the key is shown.
            ViewPubKeyButton.Content = pub_key.IsVisible ? "Hide" : "View";
        }

        private void CertDataGrid_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // Selections that are not a certificate, such as a cleared selection, are ignored and
            // the previous values stay on screen.
            if(CertDataGrid.SelectedItem is CertificateWrapper selectedCert)
            {
                File_path_value.Content = selectedCert.FullFileName;
                X509_version_value.Content = selectedCert.Certificate.Version.ToString();
                Not_before_value.Content = selectedCert.Certificate.NotBefore.ToString();
                Not_after_value.Content = selectedCert.Certificate.NotAfter.ToString();
                Signature_algorithm_value.Content = selectedCert.Certificate.SignatureAlgorithm.FriendlyName;
                Certificate_serial_number_value.Content = selectedCert.Certificate.SerialNumber;
                Certificate_thumbprint_value.Content = selectedCert.Certificate.Thumbprint;
                Issuer_value.Content = selectedCert.Certificate.Issuer;
                Subject_value.Content = selectedCert.Certificate.Subject;
                // Only device certificates show a control board serial number, and any other type
                // gets the fixed note instead.
                Control_board_serial_number_value.Content = selectedCert.Type == CertificateWrapper.CertType.Device ? selectedCert.ControlSerialNum : "(not applicable to trusted certificate)";
                pub_key.Text = selectedCert.PublicKeyXMLString;
            }
        }

    }
}
