/*
 * Captures trace output in memory as timestamped lines, keeping at most MaxEntries of them. The
 * static constructor registers the single instance with Trace.Listeners, so capture begins only
 * when the class is first used. All reads and writes lock the shared list. LogText adds a product
 * header in front of the lines. Save writes that text to a file and shows an error window if
 * writing fails. LogTextChanged fires after each timestamped entry is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using WinPanel.Views;
// ReSharper disable InconsistentNaming

namespace WinPanel.Models;

internal class DiagnosticLog : TraceListener
{
    private const int DEFAULT_MAX_ENTRIES = 2048;

    /// <summary>
    /// Configurable entry limit, exposed through PROPERTIES, with a default of 2048.
    /// </summary>
    private static readonly Property<int> MAX_ENTRIES =
        new Property<int>("MaxEntries", DEFAULT_MAX_ENTRIES, null);

    public static readonly PropertyGroup PROPERTIES = new PropertyGroup("DiagnosticLog", new IXmlSerializableProperty[] { MAX_ENTRIES });

    /// <summary>
    /// Also serves as the lock object for every member.
    /// </summary>
    private static readonly List<string> _log = new List<string>();
    private static readonly DiagnosticLog _instance;

    public static event Action LogTextChanged;

    public static string LogText
    {
        get
        {
            lock (_log)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"{Program.Product} {Program.Version}");
                sb.AppendLine(Program.CopyRight);
                sb.AppendLine("--------------------------------------------------");
                _log.ForEach(line => sb.AppendLine(line));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// "Log cleared" goes through WriteLine, which takes the same lock again; Monitor locks are
    /// re-entrant, so this does not block.
    /// </summary>
    public static void Clear()
    {
        lock (_log)
        {
            _log.Clear();
            _instance.WriteLine("Log cleared");
        }
    }
    

    public static void Save(string fileName)
    {
        lock (_log)
        {
            try
            {
                // LogText takes the lock again on the same thread, which is allowed.
                File.WriteAllText(fileName, LogText);
            }
            catch (Exception e)
            {
                OkWindow.ShowDispatched("An exception ocurred writing diagnosticlog file '" + fileName + "':\n" + e.Message, Message.Category.Error, null);
            }
        }
    }

    static DiagnosticLog()
    {
        _instance = new DiagnosticLog();
        Trace.Listeners.Add(_instance);
    }

    private DiagnosticLog()
    {
    }

    /// <summary>
    /// Every Write becomes a separate line, so partial writes are not joined together.
    /// </summary>
    public override void Write(string message) => WriteLine(message);

    public override void WriteLine(string message)
    {
        lock (_log)
        {
            // An empty message adds a blank line with no timestamp; it skips trimming and does not
            // raise LogTextChanged.
            if (string.IsNullOrEmpty(message))
            {
                _log.Add(string.Empty);
                return;
            }

            if (message.StartsWith("[Binding]Error in binding to 'Avalonia"))
            {
                // too many of these and they weren't useful
                return;
            }

            if (message.StartsWith("[FreeDesktopPlatform]"))
            {
                return;
            }

            if (message.StartsWith("[IME] Error"))
            {
                return;
            }

                _log.Add($"{DateTime.Now:yyyy'/'MM'/'dd HH':'mm':'ss'.'fff} - {message}");
                // With a limit of 2048 and 2049 entries, one old entry is removed and the new
                // first entry is replaced by the marker, so the count stays 2048 including the
                // marker.
                int overflow = _log.Count - MAX_ENTRIES.Value;
                if (overflow > 0)
                {
                    _log.RemoveRange(0, overflow);
                    _log[0] = "<older entries have been deleted>";
                }

                // Handlers run on the thread that wrote the message, while the lock is still held.
                LogTextChanged?.Invoke();
            }
        }
}
