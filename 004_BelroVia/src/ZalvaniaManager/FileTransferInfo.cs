/*
 * Tracks one file transfer and the steps that follow it. When the connected control is Linux, the
 * file is sent under a temporary name with TMP_EXT added and must be renamed afterwards.
 * Registration, setting the attributes to normal and setting the timestamp become ready only after
 * that rename. On other controls the file is written under its final name and registration is
 * turned off. Each step has a flag that its Done method clears. RestoreName does the rename
 * through ChilkatFileTransfer and updates the file explorer.
 */
using System;
using BelroVia.Views;
using SecureShell;

namespace ZalvaniaManager
{
	public class FileTransferInfo
	{
		public String SourceFilePath = "";
		public String	          DestFile =  "";
		public String		      DestFilePath = "";
		public String		      TransferFilePath = "";
		private bool   _requiresRenaming			 = true;
		public  bool   RequiresRenaming =>  _requiresRenaming;

		private bool _requiresRegistration   = false;
		public  bool RequiresRegistration => _requiresRegistration;
		/// <summary>
		/// Also tells RestoreDialog that registration has finished.
		/// </summary>
		public  void RegistrationDone() 
			{ 
				_requiresRegistration = false;
				RestoreDialog.FinishedApplicationRegistration();
				}

		private bool   _requiresAttributeNormal   = false;
		public  bool   RequiresAttributeNormal =>  _requiresAttributeNormal;
		public  void   AttributeNormalDone() => _requiresAttributeNormal = false;

		private bool _requiresTimeStamping   = false;
		public  bool RequiresTimeStamping => _requiresTimeStamping;
		public  void TimeStampDone() => _requiresTimeStamping = false;

		private int _registrationErrorCount = 0;
		public  int RegistrationErrorCount
		{
			get => _registrationErrorCount;
			set => _registrationErrorCount = value;
		}

		/// <summary>
		/// Read only in the constructor, so a later change of the connected control does not affect
		/// an existing instance.
		/// </summary>
		public static bool TransferFilesAsTmp => (MainWindow.ConnectedControlIsLinux);




		public FileTransferInfo( String sourceFilePath, String destFile, String destPath, bool register, bool timestamp)
		{
			SourceFilePath = sourceFilePath;
			DestFile					    = destFile;

			DestFilePath = Utility.CombinePath( destPath, destFile, "" );
			if (TransferFilesAsTmp)
			{
				// The temporary path is the final path with TMP_EXT added.
				TransferFilePath = DestFilePath + ControlInterface.TMP_EXT;
				_requiresRenaming = true;
				_requiresRegistration = register;
			}
			else///Windows servers 
			{
				// Files are written under their final name, and any request to register is
				// dropped.
				TransferFilePath = DestFilePath;
				_requiresRenaming = false;
				_requiresRegistration = false;
			}
			// The timestamp flag turns on both the attribute step and the timestamp step.
			_requiresAttributeNormal = timestamp;
			_requiresTimeStamping = timestamp;

		}

		/// <summary>
		/// Each step becomes ready only after the rename has been done or when no rename is needed.
		/// </summary>
		public bool ReadyForRegistration => !RequiresRenaming  &&  RequiresRegistration;
		public bool ReadyForSetAttributeNormal => !RequiresRenaming  &&  RequiresAttributeNormal;
		public bool ReadyForTimeStamping => !RequiresRenaming  &&  RequiresTimeStamping;



		/// <summary>
		/// On success it logs the rename, renames the file explorer entry from the temporary file
		/// name to DestFile and clears the rename flag. On failure it shows an error in both
		/// windows and keeps the flag set, so the rename can be tried again.
		/// </summary>
		public bool RestoreName( long fileTransferKey )
		{
			String errorMsg = "";
			if (ChilkatFileTransfer.RenameFile( fileTransferKey, TransferFilePath, DestFilePath, ref errorMsg ))
			{
				errorMsg = $"Successfully renamed transferred application file \"{TransferFilePath}\" to \"{DestFilePath}\"{Environment.NewLine}";
				Utility.AddToApplicationLog(errorMsg);
				FileExplorerDialog.RenameFile( System.IO.Path.GetFileName( TransferFilePath ), DestFile);
				_requiresRenaming = false;
				return true;			
			}
			else
			{
				MainWindow.AddTabWindowMessage($"Failed to rename transferred application file \"{TransferFilePath}\" to \"{DestFilePath}\": {errorMsg}!{ Environment.NewLine}", 
				                               MainWindow.DisplayMessageType.Append, 
				                               MainWindow.TargetWindow.Both,  
				                               MainWindow.TextColorType.Error, true);
				return false;
			}
		}


	}
}
