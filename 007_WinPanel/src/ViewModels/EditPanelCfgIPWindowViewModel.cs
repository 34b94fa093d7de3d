/*
 * Lets the user replace the IP address stored in a panel configuration XML document and save the
 * result under a chosen name. The constructor makes sure the current IP is in the list and
 * preselects it. Choosing an item from the flyout list closes the flyout and updates the
 * selection. Saving asks for a file name, writes the selection into the Sessions element of the
 * in-memory document, writes the whole document to a temporary file, copies it over the target and
 * records it as a recent file. Errors are reported, and the temporary file is deleted in every
 * case.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using System.Xml;
using ReactiveUI;

namespace WinPanel.ViewModels;

public class EditPanelCfgIPWindowViewModel : ReactiveObject
{
    private readonly string _fileName;
    private readonly XmlElement _documentNode;
    private readonly Action _closeIPAddressListFlyout;

    public EditPanelCfgIPWindowViewModel(string fileName, XmlElement documentNode, string currentIP, ObservableCollection<string> ipAddressList, Action closeIPAddressListFlyout)
    {
        SaveCommand = ReactiveCommand.CreateFromTask(Save);

        _fileName = fileName;
        CurrentIP = currentIP;
        IPAddressList = ipAddressList;
        _documentNode = documentNode;
        _closeIPAddressListFlyout = closeIPAddressListFlyout;

        IPAddressList = ipAddressList;

        // The list is the caller's collection, so adding the current IP here also changes it for
        // the caller; this keeps the preselected value present in the list.
        if (!IPAddressList.Contains(currentIP))
            IPAddressList.Add(currentIP);

        SelectedIPAddress = currentIP;
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public string LocalFileName => FilePath.LocalFileName(_fileName);

    public string CurrentIP { get; }

    public string SelectedIPAddress { get; set; }

    public ObservableCollection<string> IPAddressList { get; }

    /// <summary>
    /// This property can only be set. SelectedIPAddress raises no notification of its own, so the
    /// change is announced here by hand.
    /// </summary>
    public string IPAddressList_SelectedItem
    {
        set
        {
            _closeIPAddressListFlyout();

            SelectedIPAddress = value;
            this.RaisePropertyChanged(nameof(SelectedIPAddress));
        }
    }

    private void Save(string fileName)
    {
        // Starts as empty so that the finally block can call Delete even if GetTempFileName
        // throws.
        string tempFileName = string.Empty;

        try
        {
            tempFileName = FilePath.GetTempFileName();

            // A document without a Sessions child throws, and the catch below reports it as an
            // error.
            XmlNode currentIPNode = _documentNode.SelectSingleNode("Sessions") ?? throw new Exception("Invalid panel configuration file");

            // This edits the in-memory document, so the new address stays there even if writing or
            // copying fails later.
            currentIPNode.InnerText = IndentedXmlWriter.Indent(2) + SelectedIPAddress + IndentedXmlWriter.Indent(1);

            using (IndentedXmlWriter writer = new(tempFileName))
            {
                writer.WriteStartDocument(true);
                _documentNode.WriteTo(writer);
            }

            // The target is overwritten only after the whole document has been written to the
            // temporary file.
            File.Copy(tempFileName, fileName, true);
            MainWindowViewModel.Instance!.AddNewRecentPanelCfgFile(fileName);
        }
        catch (Exception ex)
        {
            MainWindowViewModel.ReportMessage($"Could not save panel configuration '{fileName}':\n{ex.Message}", Message.Category.Error, nameof(EditPanelCfgIPWindowViewModel));
        }
        finally
        {
            FilePath.Delete(tempFileName);
        }
    }

    private async Task Save()
    {
        // A null name ends the save without writing anything.
        string? fileName = await MainWindowViewModel.QueryPanelConfigurationSaveFileName("Save panel configuration", _fileName);

        if (fileName == null)
            return;

        Save(fileName);
    }
}
