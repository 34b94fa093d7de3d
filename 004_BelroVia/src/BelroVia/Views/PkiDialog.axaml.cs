using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ZalvaniaManager;
using static ZalvaniaManager.MessageBox;
using Avalonia.Input;
using PkiCache.Core;

namespace BelroVia.Views
	{
	public partial class PkiDialog:Window
		{
		// Bit of hack for non-interactive connections - provide the caller with the
		// acceptance caching choice made by the user
		//
		private bool _cacheAcceptance = false;
		/// <summary>
		/// Only meaningful after the dialog has closed; it is set when Accept is pressed.
		/// </summary>
		public bool CacheAcceptance
			{
			get => _cacheAcceptance;
			}
		// To mitigate against accidental acceptance of a non-cached key when it's required, in
		// preparation for a connection that's due to be non-interactive; dialog issues a warning
		// and may force cancellation
		//
		private bool _preparingForNonInteractiveConnection=false;

		//-------------------------------------------------------------------------------------------------------------
		public PkiDialog()
			{
			InitializeComponent(true);
			}
		//-------------------------------------------------------------------------------------------------------------
		private void PrepareDialog(string messageText,bool warnAboutUncachedAcceptance)
			{
			Message.Text=messageText;
			DialogBorder.Background=(IBrush)(ZalvaniaManager.MainWindow.BackgroundBrush);
			Foreground=(IBrush)(ZalvaniaManager.MainWindow.ForegroundBrush);
			TrustBox.Foreground=(IBrush)(ZalvaniaManager.MainWindow.ForegroundBrush);
			CacheBox.Foreground=(IBrush)(ZalvaniaManager.MainWindow.ForegroundBrush);
			// Compound assignment means that once set, the warning flag stays set for this dialog
			// instance even if a later call passes false.
			_preparingForNonInteractiveConnection|=warnAboutUncachedAcceptance;
			// Fancy stuff for hotkey handling
			//
			AddHandler(InputElement.KeyDownEvent,OnKeyPressed,Avalonia.Interactivity.RoutingStrategies.Tunnel,false);
			}
		//-------------------------------------------------------------------------------------------------------------
		private ZalvaniaManager.MessageBox.MessageBoxResult _result=ZalvaniaManager.MessageBox.MessageBoxResult.Cancel;
		public static Task<ZalvaniaManager.MessageBox.MessageBoxResult> Show(Window parent
									,PkiDialog dialog
									,string messageText,bool preparingForNonInteractiveConnection=false)
			{
			// Preset the window, prepare to invoke the dialog
			//
			dialog._result=ZalvaniaManager.MessageBox.MessageBoxResult.Cancel;
			// Show resets the dialog's own result to Cancel first, so closing the window any way
			// other than Accept reports Cancel.
			dialog.PrepareDialog(messageText,preparingForNonInteractiveConnection);
			// Launch the dialog, capturing completion callback
			//
			var tcs=new TaskCompletionSource<ZalvaniaManager.MessageBox.MessageBoxResult>();
			dialog.Closed+=delegate(object a,EventArgs b)
				{
				// The result is read when the window closes, so it reflects whichever button last
				// set it.
				tcs.TrySetResult(dialog._result);
				};
			// With no parent the dialog is modeless, but the task still completes only on Closed.
			if(parent!=null)
				dialog.ShowDialog(parent);
			else
				dialog.Show();
			// Return it
			//
			return(tcs.Task);
			}
		/// <summary>
		/// Registered on the tunnel route, so the window sees F1 before the message box or buttons
		/// can handle it.
		/// </summary>
		public void OnKeyPressed(object sender,KeyEventArgs e)
			{
			if(e.Key==Key.F1)
				HelpCommand(sender,e);
			}
		//-------------------------------------------------------------------------------------------------------------
		public async void AcceptCommand(object sender,RoutedEventArgs e)
			{
			// IsChecked is nullable; only an explicit true counts as a request to cache.
			_cacheAcceptance=(CacheBox.IsChecked==true);
			// Maybe issue a warning if non-interactive connection and uncached acceptance
			//
			if(!_cacheAcceptance && _preparingForNonInteractiveConnection)
				{
				string title="Cache fingerprint verification";
				// Cancelling the warning returns without closing, leaving the dialog open to tick
				// the cache box or reject.
				if(await ZalvaniaManager.MessageBox.Show(
					 this
					,"Warning: A login to this control is being prepared for a non-interactive connection.  This connection will fail if the verification remains uncached!" + Environment.NewLine + Environment.NewLine + "Press Ok to continue with uncached verification."
					,title,ZalvaniaManager.MessageBox.MessageBoxButtons.OkCancel,ZalvaniaManager.MessageBox.MessageBoxIcons.Warning
					) == MessageBoxResult.Cancel
					) return;
				}
			_result=ZalvaniaManager.MessageBox.MessageBoxResult.Ok;
			Close();
			}
		//-------------------------------------------------------------------------------------------------------------
		public void HelpCommand(object sender,RoutedEventArgs e)
			{
			ZalvaniaManager.MainWindow.GlobalShowHelp(7);
			}
		//-------------------------------------------------------------------------------------------------------------
		public void RejectCommand(object sender,RoutedEventArgs e)
			{
			_result=ZalvaniaManager.MessageBox.MessageBoxResult.Cancel;
			Close();
			}
		//------------------------------------------------------------------
		public static async Task<SecureShell.Fingerprint.FingerprintStatus> PreConnect(string IPAddress,Window parentWindow,bool preparingForNonInteractiveConnection=false,bool reportConnectionError=true)
			{
			string programName="AppManager";
			string title="Connect to \"" + IPAddress + "\"";
			string additionalFailureMessage="";
			// Probe the host's SSH fingerprint, check the cache
			//
			string fingerprint="";
			string errorMessage="";
			PkiService? pkiService=null;
			// A fingerprint already verified and cached returns at once without showing any
			// dialog.
			// The probe connects to the host (up to its connect timeout), so it runs off the UI thread.
			SecureShell.Fingerprint.FingerprintStatus fingerprintStatus=await Task.Run(()=>SecureShell.Fingerprint.CheckFingerprint(IPAddress,out fingerprint,out errorMessage,out pkiService));
			switch(fingerprintStatus)
				{
				case SecureShell.Fingerprint.FingerprintStatus.VERIFIED_AND_CACHED:
					return(fingerprintStatus);
				case SecureShell.Fingerprint.FingerprintStatus.ERROR:
					// The service may be null on error, and failure is still recorded with an
					// empty extra message.
					pkiService?.ProcessFingerprint(fingerprint,IPAddress,false,false,new PkiParentProcessDetails(programName,additionalFailureMessage));
					if(reportConnectionError)
						await ZalvaniaManager.MessageBox.Show(parentWindow,errorMessage,title,MessageBoxButtons.Ok,MessageBoxIcons.Error);
					return(fingerprintStatus);
				default:
					// If this is an unrecognized key, prompt for acceptance
					//
					if(!string.IsNullOrEmpty(fingerprint) && pkiService!=null)
						{
						PkiDialog confirmationDialog=new();
						// A null message becomes empty text rather than a null assignment.
						string message=pkiService.GetFingerprintMessage(fingerprint,IPAddress,programName) ?? "";
						bool accepted=await Show(parentWindow,confirmationDialog,message,preparingForNonInteractiveConnection)==MessageBoxResult.Ok;
						// Read after the awaited close, so it holds the user's final choice.
						bool cached=confirmationDialog.CacheAcceptance;
						pkiService.ProcessFingerprint(fingerprint,IPAddress,accepted,cached,new PkiParentProcessDetails(programName,additionalFailureMessage));
						if(accepted)
							return(cached ? SecureShell.Fingerprint.FingerprintStatus.VERIFIED_AND_CACHED : SecureShell.Fingerprint.FingerprintStatus.VERIFIED_NOT_CACHED);
						else
							return(SecureShell.Fingerprint.FingerprintStatus.REJECTED);
						}
					// Something went wrong, tidy up
					//
					additionalFailureMessage="Unexpected failure, check installation.";
					pkiService?.ProcessFingerprint(fingerprint,IPAddress,false,false,new PkiParentProcessDetails(programName,additionalFailureMessage));
					// Shown even when reportConnectionError is false, because this path points to
					// a setup problem.
					await ZalvaniaManager.MessageBox.Show(parentWindow,additionalFailureMessage,title,MessageBoxButtons.Ok,MessageBoxIcons.Error);
					return(SecureShell.Fingerprint.FingerprintStatus.ERROR);
				}
			}
		}
	}
