/*
 * Starts the multi-step request sequences for module management and account configuration, and
 * holds the nested types and constants they use. ManageModules and GetAccountsConfiguration each
 * show a wait cursor and store a new RequestSequence in _requestSequence, and each of those lists
 * ends with REQ_None. GetAccounts sends one direct request, and ParseGetAccounts handles the reply
 * by keeping the first returned value. A separate set of chained requests lives in
 * _inProcessChainedRequests: Start, Finish and ClearChainedRequests update it, and
 * BusyWithChainedRequest reports whether any are still tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AMService;
using ZalvaniaManager.Models;

using Avalonia.Controls;

using ReactiveUI;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using SecureShell;

namespace ZalvaniaManager;

public partial class ControlInterface : IDisposable
{
	public enum ADAPTER_MODE
	{
		Configurable,
		DHCP,
		Disabled
	}
	/// <summary>
	/// False and True map to 0 and 1, while Unknown and Bad take negative values outside that
	/// range.
	/// </summary>
	public enum BOOL_VALUE
	{
		False = 0,
		True = 1,
		Unknown = -1,
		Bad = -2
	}

    public class RTNDefinition
    {
        public const string EMPTY = "0:";

        public string IPAddress;
        public CS_CONNECT_TYPE ConnectType;
        public int Chassis;
        public RTN_CPU_POS Position;
        public int NATPort;
        public int NATFilePort;
        public RTNDefinition(string ipAddress, CS_CONNECT_TYPE connectType, int chassis, int leftRight, int natPort, int natFilePort)
        {
            IPAddress = ipAddress;
            ConnectType = connectType;
            Chassis = chassis;
            // Maps leftRight 0 to L and 1 to R, so any other value, such as 2 or -1, becomes
            // Undefined.
            Position = (0 == leftRight ? RTN_CPU_POS.L : 1 == leftRight ? RTN_CPU_POS.R : RTN_CPU_POS.Undefined);
            NATPort = natPort;
            NATFilePort = natFilePort;
        }
    }

    /// <summary>
    /// ParseGetAccounts has this shape, and GetAccounts passes it with the two indexes set to 0.
    /// </summary>
    public delegate void RequestAction(TRequest request, RequestResult result, List<string> returnValues, int index1, int index2);

    public static readonly string TMP_EXT = ".tmp";
	static readonly int TimestampMilliseconds = 1000;
	static readonly int DeleteWtocFileMilliseconds = 500;
    static readonly string DefaultSaveFileFolder = SecureShell.Utility.AppManagerProgramDataFolder;

    /// <summary>
    /// Case-insensitive match on the name ending, so "Prog.APPINFO" and "data.r12" match but
    /// "data.r" does not; ExeFileRegex accepts .appinfo and .rtss instead of .r plus digits.
    /// </summary>
    readonly static System.Text.RegularExpressions.Regex OutFileRegex = new System.Text.RegularExpressions.Regex(@"\.(appinfo|r\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    readonly static System.Text.RegularExpressions.Regex ExeFileRegex = new System.Text.RegularExpressions.Regex(@"\.(appinfo|rtss)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);


    /// <summary>
    /// Returns true only when a module-layout sequence has been queued. Each refusal first tells
    /// the user, in a dialog when a parent window exists and otherwise as a tab message.
    /// </summary>
    public bool ManageModules()
	{
		if (!SessionFullyEstablished)
		{
			string message="Control interface for \"" + ControlName + "\" is still initializing.  Please wait...";
			if(_parentWindow is not null)
			{
				MessageBox.Show(_parentWindow, message, "Manage Modules", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Warning);
			}
			else
			{
				MainWindow.AddTabWindowMessage(message,MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
			}
			return false;
		}
		// A non-null _requestSequence means another sequence is still held, so only one can be
		// queued at a time.
		if (_requestSequence != null)
		{
			string message ="Control interface for \"" + ControlName + "\" is currently busy with other tasks.  Please reset (F5) or wait...";
			if(_parentWindow is not null)
			{
				MessageBox.Show(_parentWindow, message, "Manage Modules", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Warning);
			}
			else
			{
				MainWindow.AddTabWindowMessage(message,MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
			}
			return false;
		}

		// Only local interfaces are held to the CPU type, so a remote interface passes this check
		// with any CPU type.
		if (IsLocalControlInterface && _cpuType != CPU.Type.SystemController)
		{
			string message = $"The connected cpu is a {_cpuType} cpu. Only a {CPU.Type.SystemController} cpu supports module management.";
			if (_parentWindow is not null)
			{
				MessageBox.Show(_parentWindow, message, "Manage Modules", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
			}
			else
			{
				MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
			}
			return false;
		}

		// Linux controls get the four-step User request sequence. Other controls fall back to the
		// IO-module requests only when the control reports support for REQ_GetIOModules.
		if (IsLinuxControl)
		{
			SetWaitCursor(true, "Retrieving module layout information. Please wait...");

			SetWatchDogTimeout(LONG_WATCHDOG_TIMEOUT_MS);

			_requestSequence = new RequestSequence(SequenceId.GetXtModules, new List<TRequest>
			{
				TRequest.UserREQ_GetChassis,
				TRequest.UserREQ_GetModules,
				TRequest.UserREQ_GetModuleName,
				TRequest.UserREQ_AreModulesUpToDate,
				TRequest.REQ_None
			});

			return true;
		}

		if (SupportedFunction(TRequest.REQ_GetIOModules))
		{
			SetWaitCursor(true, "Retrieving module layout information. Please wait...");

			SetWatchDogTimeout(LONG_WATCHDOG_TIMEOUT_MS);

			_requestSequence = new RequestSequence(SequenceId.GetVxModules, new List<TRequest>
			{
				TRequest.REQ_GetIOModules,
				TRequest.REQ_GetIOModuleName,
				TRequest.REQ_None
			});
			return true;
		}

		MainWindow.AddTabWindowMessage("Module explorer information not supported on this control (" + ControlName + ")." + Environment.NewLine,
			MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
		return false;
	}
    private void LaunchModuleExplorer()
	{
		// Runs on the UI thread through DoInvoke. The view is prepared with the current module
		// dictionaries and slot counts, and it is built with a legacy chassis slot value of 0.
		MainWindow.DoInvoke( () =>
		{
			int isLegacyChassisCpuSlot = 0;

			BelroVia.Views.Interface.Prepare(this, _moduleTypeDictionary, _moduleUpdateDictionary, _slotCounts);
			SetWaitCursor(false, "");
			BelroVia.Views.ModuleExplorer view = new BelroVia.Views.ModuleExplorer(isLegacyChassisCpuSlot, true);
			BelroVia.Views.ModuleExplorer.Show(_parentWindow, view);
		});
	}
	private void GetAccounts()
	{
		// Only an account level of AdministratorLevel (15) or higher sends the request; lower
		// levels return without any message.
		if (_accountLevel >= SecurityLevels.AdministratorLevel)
		{
			SetWatchDogTimeout(LONG_WATCHDOG_TIMEOUT_MS);
			TRequest command = TRequest.REQ_GetAccounts;
			byte[] payload = AMProtocol.PrepareRequest(command);
			PerformDirectRequest(command, payload, ParseGetAccounts, 0, 0);
		}
	}
    public void ParseGetAccounts(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
	{
		// A reply for any other request is logged as a collision and otherwise ignored.
		if (request != TRequest.REQ_GetAccounts)
		{
			LogRequestCollision(TRequest.REQ_GetAccounts, request);
		}
		else
		{
			// Support is registered and the wait cursor cleared on both success and failure.
			RegisterSupport(request, result);
			SetWaitCursor(false, "");
			if (result == RequestResult.REQ_SUCCESS)
			{
				if (MainWindow.VerboseMessages) MainWindow.AddTabWindowMessage($"{request}() successfully returned {returnValues.ToQuotedString(':')}{Environment.NewLine}", 
					MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);

                _retrievedAccountValues = returnValues.First();
            }
			else
			{
                MainWindow.AddTabWindowMessage($@"{request} failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}", 
					MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
            }
		}
	}

    public enum DIALOG_MODE { None, Default, LoadFromFile, SaveToFile }
    public void GetAccountsConfiguration(DIALOG_MODE mode = DIALOG_MODE.Default, string filePath = "", Window dialogParent = null)
	{
        _configurationDialogMode = mode;
		_configurationFilePath = filePath;
        // Falls back to the interface's own parent window when no dialog parent is given. The
        // mode, path and parent are kept in fields rather than passed along with the requests.
        _configurationDialogParent = dialogParent is not null ? dialogParent : _parentWindow;

        SetWaitCursor(true, "Retrieving account information. Please wait...");

		// Password strength and lockout settings are requested before the accounts only when the
		// control supports REQ_GetPasswordStrength.
		if (SupportedFunction(TRequest.REQ_GetPasswordStrength))
		{
			_requestSequence = new RequestSequence(SequenceId.GetAccountConfiguration, new List<TRequest>
			{
				TRequest.REQ_GetPasswordStrength,
				TRequest.REQ_GetAccountLockoutSettings,
				TRequest.REQ_GetAccounts,
				TRequest.REQ_None
			});
		}
		else
		{
			_requestSequence = new RequestSequence(SequenceId.GetAccountConfiguration, new List<TRequest>
			{
				TRequest.REQ_GetAccounts,
				TRequest.REQ_None
			});
		}

    }

    /// <summary>
    /// Lists the request kinds tracked as chained, and StartChainedRequest ignores every other
    /// request.
    /// </summary>
    public static bool IsChainedRequest(TRequest request)
	{
		switch (request)
		{
			case TRequest.REQ_GetControlInfo:
			case TRequest.REQ_GetIP:
			case TRequest.REQ_GetSubnetMask:
			case TRequest.REQ_GetDHCP:
			case TRequest.REQ_GetIOModules:
			case TRequest.REQ_GetIOModuleName:
			case TRequest.REQ_GetNextApplication:
			case TRequest.REQ_GetRTNNetworkConnectionInfo:
			case TRequest.REQ_GetRTNSSHPortBase:
			case TRequest.REQ_EnableNAT:
			case TRequest.REQ_AddAccount:
			case TRequest.REQ_RemoveAccount:
			case TRequest.REQ_GetAccounts:
			case TRequest.REQ_GetRTNFTPPortBase:
			case TRequest.REQ_IsInterfaceEnabled:
            case TRequest.REQ_GetAccountLockoutSettings:
            case TRequest.REQ_GetPasswordStrength:
            case TRequest.UserREQ_GetNextGuiApplication:
			case TRequest.UserREQ_GetChildNextApplication:
			case TRequest.UserREQ_GetModules:
			case TRequest.UserREQ_AreModulesUpToDate:
			case TRequest.UserREQ_GetModuleName:
				return true;
		}

		return false;
	}
	public void StartChainedRequest(TRequest request)
	{
		if (!IsChainedRequest(request))
			return;

		// Adding a request only when it is absent keeps each request at most once, so a single
		// FinishChainedRequest removes it.
		if (!_inProcessChainedRequests.Contains(request))
		{
			_inProcessChainedRequests.Add(request);
		}
	}
    /// <summary>
    /// Finishing a request that is not tracked does nothing.
    /// </summary>
    public void FinishChainedRequest(TRequest request)
    {
        if (!_inProcessChainedRequests.Contains(request))
            return;

        _inProcessChainedRequests.Remove(request);
    }
    public void ClearChainedRequests()
	{
		// The verbose message and the clear happen only when something is tracked.
		if (_inProcessChainedRequests.Count > 0)
		{
			if (MainWindow.VerboseMessages) MainWindow.AddTabWindowMessage($"Clearing all chained requests ({_inProcessChainedRequests.Count}){Environment.NewLine}",
				MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
			_inProcessChainedRequests.Clear();
		}
	}
    public bool BusyWithChainedRequest => _inProcessChainedRequests.Count > 0;

    protected virtual void Dispose(bool disposing)
    {
        // _isDisposed makes repeated calls do nothing. Disconnect(false) runs only when disposing
        // is true, which is the path taken by the public Dispose.
        if (!_isDisposed)
        {
            if (disposing)
            {
                Disconnect(false);
            }
            _isDisposed = true;
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public enum RTN_CPU_POS
    {
        L,
        R,
        Undefined
    }

    public enum UpdateStatus
    {
        Empty,
        UpToDate,
        Available,
        Required,
        Legacy
    }
    public static class CPU
    {
        public enum Type
        {
            SystemController,
            Backup,
            Gateway
        }

        public const string SYSCON_STRING = "Syscon1";
        public const string BACKUP_STRING = "Syscon0";
        public const string GATEWAY_STRING = "Gateway";
    }
    /// <summary>
    /// GetAccounts compares against AdministratorLevel, and WriteLevel and StartStopLevel share the
    /// value 11.
    /// </summary>
    public static class SecurityLevels
	{
		public const int ReadLevel = 1;
		public const int WriteLevel = 11;
		public const int StartStopLevel = 11;
		public const int RootWriteLevel = 12;
		public const int AdministratorLevel = 15;
	}
	public enum ModuleClasses
	{
		None,
		Old_IO,
		Smart_IO,
		XT_IO,
		XT_CPU,
		XT_PS,
		/// <summary>
		/// VX_CPU and VX_PS are pinned to 20 and 21, apart from the implicit values 0 to 5 of the
		/// members above.
		/// </summary>
		VX_CPU = 20,
		VX_PS = 21,
		// Module type numbers of an XT chassis as [1111] GetModules reports them per slot: the
		// control (CPU) module, I/O modules, and the CG, CPT, IA and CP modules that carry a name.
		Control = XT_CPU,
		/// <summary>
		/// Control and IO alias XT_CPU (4) and XT_IO (3), so they compare equal to those members,
		/// and CG starts at 6, right after XT_PS.
		/// </summary>
		IO = XT_IO,
		CG = 6,
		CPT = 7,
		IA = 8,
		CP = 9
	}
	public enum ChassisClasses
	{
		None,
		XT,
		LEGACY
	}
	private class FolderLabels
	{
		public const string ApplicationPrograms = "Application programs";
		public const string ApplicationData = "Application data";
		public const string ApplicationLogfiles = "NV application logfiles";
		public const string RamLogfiles = "RAM application logfiles";
		public const string SystemLogfiles = "System logfiles";
		public const string OsSystem = "OS system";
		public const string License = "License";
		public const string GuiApplications = "GUI Applications";
		public const string MasterImagefiles = "Master image files";
		public const string ServicePackFiles = "Service pack files";
	}
    /// <summary>
    /// Constructing a scope sets the wait cursor and the InEffect flag, and disposing it clears
    /// both. The flag is static, so it is shared by every scope on every ControlInterface.
    /// </summary>
    public class SendingFileScope : IDisposable
    {
        readonly ControlInterface _controlInterface;
		private static bool _ineffect = false;
        public SendingFileScope(ControlInterface Instance)
		{
			_ineffect = true;
            _controlInterface = Instance;
            _controlInterface.SetWaitCursor(true, "Sending file...");
        }
		static public bool InEffect { get => _ineffect; set => _ineffect = value; }
        void IDisposable.Dispose()
        {
			_ineffect = false;
            _controlInterface.SetWaitCursor(false, "");
            GC.SuppressFinalize(this);
        }
    }
	private enum DeleteWtocFileState
    {
        Unavailable = -1,
        Ready = 0,
        Busy = 1
    }

    private enum TransferFileState
    {
        Idle = 0,
        PendingTransfer = 1,
        PendingRename = 2,
        PendingOperation = 3,
        Busy = 4,
        Complete = 5
    }
}
