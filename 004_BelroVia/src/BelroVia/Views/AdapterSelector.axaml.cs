/*
 * Shows a dialog listing network adapters as rows with an address and a description, always
 * starting with a wildcard "any address" row. AddAdapter skips exact duplicates and rebinds the
 * grid, so the row whose address equals the main window's MulticastEndpointString is preselected.
 * OK writes the chosen row's address back to that property. The dialog reads the main window's
 * brushes, so that window must exist before this one is constructed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace BelroVia.Views
{
    public partial class AdapterSelector : Window
    {
        public static readonly string INADDR_ANY = IPAddress.Any.ToString();
        public const string INADDR_ANY_NAME = "INADDR_ANY";

        private readonly ObservableCollection<AdapterRow> AdapterList;

        public AdapterSelector()
        {
            InitializeComponent();
            AdapterSelectorBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            AdapterGrid.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
            AdapterGrid.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            AdapterList = new ObservableCollection<AdapterRow>();
            AddAdapter(INADDR_ANY, "< let PC choose port >");
        }

        public void AddAdapter(string ipAddress, string description)
        {
            if (AdapterList is null)
                return;
            var row = new AdapterRow(ipAddress, description);
            // A row counts as a duplicate only when both the address and the description match, so
            // one address with two descriptions gives two rows.
            if (!AdapterList.Any(a => a.IPAddress == ipAddress && a.Description == description))
            {
                AdapterList?.Add(row);
            }
            RefreshAdapterGrid();
        }

        private void RefreshAdapterGrid()
        {
            // Clearing the source before reassigning the same collection makes the grid re-read
            // the list.
            AdapterGrid.ItemsSource = null;
            AdapterGrid.ItemsSource = AdapterList;
            // Only the first matching row is selected, and if none matches, the current selection
            // stays.
            var currentAdapter = AdapterList?.FirstOrDefault(r => r.MatchesCurrentAdapter);
            if (currentAdapter != null)
            {
                AdapterGrid.SelectedItem = currentAdapter;
            }
            AdapterGrid.InvalidateVisual();
        }

        public void OnCancel(object sender, RoutedEventArgs e) => Close();

        public void OnOk(object sender, RoutedEventArgs e)
        {
            var selectedAdapter = AdapterGrid.SelectedItem as AdapterRow;
            // OK with nothing selected closes without changing the endpoint.
            if (selectedAdapter != null)
            {
                ZalvaniaManager.MainWindow.MulticastEndpointString = selectedAdapter.IPAddress;
            }
            Close();
        }

        public class AdapterRow
        {
            public readonly string IPAddress;
            public string IPAddressDisplay { get; }
            public string Description { get; }

            public AdapterRow(string ipAddress, string description)
            {
                IPAddress = ipAddress;
                IPAddressDisplay = ipAddress == INADDR_ANY ? INADDR_ANY_NAME : ipAddress;
                Description = description;
            }

            /// <summary>
            /// This is re-read on each access, so it compares against the main window's value at
            /// refresh time.
            /// </summary>
            public bool MatchesCurrentAdapter => IPAddress == ZalvaniaManager.MainWindow.MulticastEndpointString;
        }
    }
}
