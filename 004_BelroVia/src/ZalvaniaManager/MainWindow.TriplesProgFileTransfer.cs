/*
 * Holds the local source path and the remote destination path for one file transfer. The .prog
 * variant sends the upload to a .tmp name. After the transfer, RestoreName renames that remote
 * file to .prog over an SFTP session and logs the outcome.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using SecureShell;
using System.Management;
using System.Reactive.Linq;
using Avalonia.Threading;
using Avalonia.Platform;
using System.Linq.Expressions;
using System.IO;

namespace ZalvaniaManager
{
    public class FileTransferTrio
    {
        public string SourceFilePath = "";
        public string DestFile = "";
        public string DestFilePath = "";

        public FileTransferTrio(string sourceFilePath, string destFile, string destPath)
        {
            SourceFilePath = sourceFilePath;
            DestFile = destFile;
            DestFilePath = SecureShell.Utility.CombinePath(destPath, destFile, "");
        }
    }

    public class ProgFileTransferTrio : FileTransferTrio
    {
        public ProgFileTransferTrio(string sourceFilePath, string destFile, string destPath) : base(sourceFilePath, destFile, destPath)
        {
            // Overwrites the path the base constructor already set. The replace ignores case, so
            // "App.PROG" becomes "App.tmp".
            DestFilePath = SecureShell.Utility.CombinePath(destPath, destFile.Replace(".prog", ".tmp", StringComparison.OrdinalIgnoreCase), "");
        }

        /// <summary>
        /// A destFile without ".prog" never gets a .tmp name, so it is ready for registration at
        /// once.
        /// </summary>
        public bool HasTmpName { get { return DestFilePath.EndsWith(".tmp"); } }
        public bool ReadyForRegistration { get { return !HasTmpName; } }

        // Renames the transferred .tmp file to .prog
        public bool RestoreName(long sftpKey)
        {
            // Only the last extension is swapped, so "/x/a.tmp" becomes "/x/a.prog".
            string restoreFile = Path.ChangeExtension(DestFilePath, ".prog");
            string error = "";
            if (ChilkatFileTransfer.RenameFile(sftpKey, DestFilePath, restoreFile, ref error))
            {
                if (MainWindow.VerboseMessages) { MainWindow.AddTabWindowMessage($"Successfully renamed transferred application file \"{DestFilePath}\" to \"{restoreFile}\"{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true); }

                // Updated only on success, so a failed rename leaves HasTmpName true and the
                // rename can be retried.
                DestFilePath = restoreFile;
                return true;
            }

            MainWindow.AddTabWindowMessage($"Failed to rename transferred application file \"{DestFilePath}\" to \"{restoreFile}\": {error}!{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
            return false;
        }
    }
}
