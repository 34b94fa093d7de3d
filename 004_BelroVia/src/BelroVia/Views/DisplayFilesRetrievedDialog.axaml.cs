/*
 * A dialog that reports where retrieved files went, shows one of three images and can open the
 * destination folder in the platform's file browser. Prepare must run before the dialog is shown:
 * it sets the texts, reveals the chosen image, stores the folder for the open-folder handler and
 * copies the main window's colours.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;

namespace BelroVia.Views;

public partial class DisplayFilesRetrievedDialog : Window
{
    public enum DisplayImage
    {
        None = 0,
        Files,
        Archive,
        Certificate
    }

    private string  _folder = "";

    public DisplayFilesRetrievedDialog()
    {
        InitializeComponent();
    }

    public void Prepare(string title, string message, string folder,DisplayImage displayImage = DisplayImage.None)
    {
        this.Title = title;
        DialogMessage.Text = message;
        // None matches no case, so no image is made visible.
        switch (displayImage)
        {
            case DisplayImage.Files:    RetrieveFilesImage.IsVisible = true; break;
            case DisplayImage.Archive:  ArchiveImage.IsVisible = true; break;
            case DisplayImage.Certificate:  CertificateImage.IsVisible = true; break;
        }

        // Only for None and Files is the folder appended to the message.
        if ( displayImage != DisplayImage.Certificate && displayImage != DisplayImage.Archive)
        {
            DialogMessage.Text += " to: " + Environment.NewLine +  folder;
        }

        _folder = folder;
        DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
        this.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
    }

    public void CloseCommand(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public void OpenExplorerCommand(object sender, RoutedEventArgs e)
    {
        string explorer = OperatingSystem.IsWindows() ? "explorer.exe" :  "xdg-open";
        var startInfo = new ProcessStartInfo { FileName = explorer };
        if (OperatingSystem.IsWindows())
            startInfo.Arguments = _folder;
        else
            startInfo.ArgumentList.Add(_folder);
        // The dialog stays open when Process.Start returns no process.
        if (Process.Start(startInfo) != null )
        {
            Close();
        }
    }
}
