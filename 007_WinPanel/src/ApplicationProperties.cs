using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using WinPanel.Models;
using WinPanel.ViewModels;

namespace WinPanel;

/// <summary>
/// The program's settings file: one property group per window plus the diagnostic log, read once
/// when the main window is built and written when it closes.
/// </summary>
public class ApplicationProperties : PersistentProperties
{
    const string ROOT = "ApplicationProperties";

    static ApplicationProperties _instance;

    static ApplicationProperties Instance => _instance ??= new ApplicationProperties();

    ApplicationProperties() : base(new List<PropertyGroup>
    {
        DiagnosticLog.PROPERTIES,
        MainWindowViewModel.PROPERTIES,
        TunableWindowViewModel.PROPERTIES,
        DatalogCfgWindowViewModel.PROPERTIES,
    })
    {
    }

    public static string FileName => Path.Combine(Platform.WinPanelProgramDataDirectory, "WinPanel.properties.xml");

    /// <summary>
    /// A missing file leaves every property at its default; a damaged one is traced and ignored.
    /// </summary>
    public static void Load()
    {
        try
        {
            // Built first, so the groups' classes are initialised (the diagnostic log starts
            // listening) even when no file exists yet.
            ApplicationProperties instance = Instance;
            string fileName = FileName;
            if (!File.Exists(fileName))
            {
                return;
            }
            XmlDocument document = new XmlDocument();
            document.Load(fileName);
            if (document.DocumentElement is null)
            {
                return;
            }
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.Name == GROUP)
                {
                    instance.ReadPropertyGroup(node);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Could not load application properties: " + ex.Message, nameof(ApplicationProperties));
        }
    }

    public static void Save()
    {
        try
        {
            using XmlTextWriter writer = new XmlTextWriter(FileName, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented };
            writer.WriteStartDocument();
            writer.WriteStartElement(ROOT);
            Instance.WriteXmlPropertyGroups(writer);
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Could not save application properties: " + ex.Message, nameof(ApplicationProperties));
        }
    }
}
