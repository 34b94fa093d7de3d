using System;
using System.Diagnostics;
using System.IO;

namespace WinPanel
{
    /// <summary>
    /// Writes Trace lines to the rotating log file and manages the log file rotation.
    /// </summary>
    public class TraceLogWriter : TextWriterTraceListener
    {
        private const string FILE_NAME = "WinPanel_cmd.log";
        /// <summary>
        /// 10 MiB, i.e. 10 × 1024 × 1024 bytes.
        /// </summary>
        private const uint MAX_BYTES = 10_485_760;

        private FileInfo _file;
        public static TraceLogWriter? Instance;

        public TraceLogWriter()
        {
            // Holds the most recently constructed writer.
            Instance = this;

            Name = Path.Combine(Platform.WinPanelProgramDataDirectory, FILE_NAME);
            _file = new FileInfo(Name);

            if (_file.Exists)
            {
                // An existing log is appended to, then rotated at once if it is already over the
                // limit.
                Writer = _file.AppendText();
                ManageLogFile();
            }
            else
            {
                StartLogFile();
            }
        }

        /// <summary>
        /// Create a new log file.
        /// </summary>
        private void StartLogFile()
        {
            Writer = _file.CreateText();
            Writer.WriteLine($"{Program.Version}\n{Program.CopyRight}");
        }

        /// <summary>
        /// Perform log file maintenance.
        /// </summary>
        private void ManageLogFile()
        {
            lock (this)
            {
                _file.Refresh();
                if (_file.Exists && _file.Length > MAX_BYTES)
                {
                    try
                    {
                        // flush and close file...
                        Flush();
                        // The writer is closed before the move, so the file is no longer held
                        // open.
                        Close();

                        // ...move existing file to .bak file....
                        var path = Name + ".bak";
                        var file = new FileInfo(path);
                        if (file.Exists)
                        {
                            // Only one backup is kept; the previous .bak is deleted.
                            file.Delete();
                        }
                        _file.MoveTo(path);

                        // ...and create new file
                        _file = new FileInfo(Name);
                        StartLogFile();
                    }
                    catch (Exception ex)
                    {
                        // Monitor locks are reentrant, so this trace re-entering WriteLine on the
                        // same thread does not deadlock.
                        Trace.WriteLine(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Close the log file writer.
        /// </summary>
        public override void Close()
        {
            lock (this)
            {
                try
                {
                    // Exceptions are swallowed so that closing the log never throws into the
                    // caller.
                    base.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Flush the log file writer.
        /// </summary>
        public override void Flush()
        {
            lock (this)
            {
                try
                {
                    base.Flush();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Write a line to the log file, prefixed with date and time.
        /// </summary>
        /// <param name="message">The message to write</param>
        public override void WriteLine(string? message)
        {
            lock (this)
            {
                if (string.IsNullOrEmpty(message))
                {
                    // Empty messages are written as a bare line without a timestamp.
                    base.WriteLine(null);
                }
                else
                {
                    base.WriteLine($"{DateTime.Now:yyyy'/'MM'/'dd HH':'mm':'ss'.'fff} - {message}");
                }

                // Flushing and checking the size after every line means rotation happens at most
                // one line past the limit.
                Flush();
                ManageLogFile();
            }
        }
    }
}
