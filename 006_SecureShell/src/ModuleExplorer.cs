/*
 * Shows a control's module slots as vertical grid columns and lets the user inspect modules and
 * apply service packs to them. Column 0 is the CPU, and each non-empty entry of the splits array
 * adds a column whose kind comes from parsing the entry as a ModuleType number. Every query goes
 * through three native callbacks wrapped from function pointers: GetInformation fills one shared
 * StringBuilder for a slot and request code, ServicePack starts a pack on a slot, and Finished
 * reports completion codes back. A service pack disables the form, and an outside call to
 * ResumeServicePack then starts a polling timer that runs until Complete or Error re-enables it. A
 * 30-second keep-alive timer sends a light request whenever no other request has restarted it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SecureShell
{
    public class ModuleExplorer : Form
    {
        /// <summary>
        /// Set once construction finishes and cleared in FormClosing only when the close is allowed
        /// to proceed.
        /// </summary>
        public static ModuleExplorer Instance;

        /// <summary>
        /// Appended to each named cell's tooltip after the module name.
        /// </summary>
        const string cardToolTip = "\r\n\r\nClick for information and to select\r\nRight-click for context menu";

        /// <summary>
        /// Wrapped from native function pointers in the constructor, so their signatures must match
        /// the native functions exactly.
        /// </summary>
        FinishedDelegate FinishedFunction;
        GetInformationDelegate GetInformationFunction;
        ServicePackDelegate ServicePackFunction;

        /// <summary>
        /// Width of the designer column A1; every added slot column copies it, and Load uses it to
        /// size the form.
        /// </summary>
        int cardWidth;
        string[] _splits;
        /// <summary>
        /// Defaults to Done (value 0) and becomes Refresh only in refreshButton_Click; FormClosing
        /// reports it as the parameter of code 42.
        /// </summary>
        FinishedState _finishedState;

        /// <summary>
        /// Sentinel objects: a column's Tag holds one of them and the Is*Card checks compare Tags
        /// with == on object, i.e. by reference, so the field identity decides a column's kind,
        /// while the text is only the cell's initial value.
        /// </summary>
        object CPUCard = "<cpu module>";
        object NoCard = "<no module>";
        object OldCard = "<unidentified VME module>";
        object SmartCard = "<smart module>";
        object XT_CPUModule = "<XT CPU module>";
        object XT_IOModule = "<XT IO module>";
        object XT_PSModule = "<XT PS module>";
        object UnknownCard = "<unknown module type>";

        /// <summary>
        /// Shared output buffer for every GetInformation call; each result is read with ToString
        /// right after its call, before the next call reuses the buffer.
        /// </summary>
        StringBuilder _valueBuilder = new StringBuilder(4096);
        Timer _keepAliveTimer = new Timer();

        IContainer components;
        DataGridView moduleList;
        Button detailsButton;
        Button servicePackButton;
        DataGridViewTextBoxColumn A1;
        TextBox Information;
        ProgressBar progressBar1;
        Panel panel1;
        Button refreshButton;
        ContextMenuStrip contextMenuStrip1;
        ToolStripMenuItem moduleDetailsToolStripMenuItem;
        ToolStripMenuItem moduleServicePackToolStripMenuItem;
        ToolStripMenuItem refreshExplorerToolStripMenuItem;
        ToolTip toolTip1;

        /// <summary>
        /// All three pointers are wrapped before any grid work, because the CPU cell and each added
        /// slot already query GetInformation during construction.
        /// </summary>
        public ModuleExplorer(string[] splits, string controlName, int iAllowServicePack, int iCyberSecure, IntPtr pFinishedFunction, IntPtr pGetInformationFunction, IntPtr pServicePackFunction, IntPtr pOwner)
        {
            InitializeComponent();
            // The "as" cast gives null when the handle does not belong to a WinForms Form.
            Owner = Control.FromHandle(pOwner) as Form;
            CenterToParent();

            InitMenuItems();

            Text = controlName + " Module Explorer";

            // A single row holds every cell; each column stands for one slot.
            moduleList.RowCount = 1;

            _allowServicePack = iAllowServicePack != 0;
            _cyberSecure = iCyberSecure != 0;

            FinishedFunction = (FinishedDelegate)Marshal.GetDelegateForFunctionPointer(
              pFinishedFunction, typeof(FinishedDelegate));
            GetInformationFunction = (GetInformationDelegate)Marshal.GetDelegateForFunctionPointer(
              pGetInformationFunction, typeof(GetInformationDelegate));
            ServicePackFunction = (ServicePackDelegate)Marshal.GetDelegateForFunctionPointer(
              pServicePackFunction, typeof(ServicePackDelegate));

            _splits = splits;
            cardWidth = moduleList.Columns[0].Width;
            // This Tag is what lets IsCPUCard recognise column 0.
            moduleList.Columns[0].Tag = CPUCard;     // the header of the CPU card is always CPU

            // If the callback reports false, the cell falls back to the CPUCard placeholder text.
            if (GetInformationFunction(0, (int)AMServiceRequests.REQ_GetControlInfo, _valueBuilder))
                moduleList[0, 0].Value = _valueBuilder.ToString();
            else
                moduleList[0, 0].Value = CPUCard.ToString();

            moduleList[0, 0].ToolTipText = moduleList[0, 0].Value + cardToolTip;

            // Entry s becomes column s+1. Example: {"2","0","x"} gives column 1 a smart module,
            // column 2 a black no-module cell, and column 3 an unknown module, because
            // Convert.ToInt32("x") throws. A number outside 0..5, such as "7", casts without
            // error, matches no case and adds no column; an empty entry adds none either.
            for (int s = 0; s < splits.Length; ++s)
            {
                if (splits[s].Length > 0)
                {
                    try
                    {
                        switch ((ModuleType)Convert.ToInt32(splits[s]))
                        {
                            case ModuleType.NoModule:
                                AddSlot(s + 1, NoCard);
                                break;
                            case ModuleType.OldModule:
                                AddSlot(s + 1, OldCard);
                                break;
                            case ModuleType.SmartModule:
                                AddSlot(s + 1, SmartCard);
                                break;
                            case ModuleType.XT_CPUModule:
                                AddSlot(s + 1, XT_CPUModule);
                                break;
                            case ModuleType.XT_IOModule:
                                AddSlot(s + 1, XT_IOModule);
                                break;
                            case ModuleType.XT_PSModule:
                                AddSlot(s + 1, XT_PSModule);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        AddSlot(s + 1, UnknownCard);
                    }
                }
            }

            // The timer is enabled first so that ResetKeepAlive, which acts only on an enabled
            // timer, sets the 30-second interval.
            Instance = this;
            _keepAliveTimer.Tick += KeepAliveMessage;
            _keepAliveTimer.Enabled = true;
            ResetKeepAlive();
        }

        /// <summary>
        /// Values passed as the request argument of GetInformationDelegate.
        /// </summary>
        public enum AMServiceRequests
        {
            REQ_None = 0,
            REQ_GetAppStatus = 9,
            REQ_GetControlInfo = 10,
            REQ_ExecuteServicePack = 12,
            REQ_GetIOModules = 42,
            REQ_GetIOModuleInfo = 43,
            REQ_GetIOModuleFullDetails = 44,
            REQ_UpdateIOModule = 45,
            REQ_GetIOModuleStatus = 46,
            REQ_GetUpdateIOModuleStatus = 47,
            REQ_GetIOModuleID = 48,
            REQ_GetIOModuleName = 49,
            REQ_GetRTNNetworkConnectionInfo = 50,
            REQ_DisableNAT = 53,
            REQ_Logout = 55,
            REQ_GetAccounts = 60,
            UserREQ_IsModuleUpToDate = 1112
        };

        public delegate bool FinishedDelegate(int command, int state);
        public delegate bool GetInformationDelegate(int slot, int request, StringBuilder valueBuilder);
        public delegate bool ServicePackDelegate(int slot);

        public enum FinishedState
        {
            Done,
            Refresh
        };

        /// <summary>
        /// Numeric order matters because the splits entries are parsed as these numbers: 0 no
        /// module, 1 old, 2 smart, 3 XT IO, 4 XT CPU, 5 XT PS.
        /// </summary>
        enum ModuleType
        {
            NoModule,
            OldModule,
            SmartModule,
            XT_IOModule,
            XT_CPUModule,
            XT_PSModule
        };

        void InitMenuItems()
        {
            moduleDetailsToolStripMenuItem.Click += detailsButton_Click;
            moduleServicePackToolStripMenuItem.Click += servicePackButton_Click;
            refreshExplorerToolStripMenuItem.Click += refreshButton_Click;
        }

        /// <summary>
        /// Appends one column for grid index index; its name and header are one-based, e.g. index 1
        /// gives name "A2" and header "2", following column 0's "A1"/"1". Empty slots are painted
        /// black and get no name query and no tooltip; all others are queried with slot index-1.
        /// The callback's result flag is not checked, so the cell takes the buffer text as it
        /// stands.
        /// </summary>
        void AddSlot(int index, Object typeObject)
        {
            moduleList.Columns.Add("A" + (index + 1), (index + 1).ToString());
            moduleList.Columns[index].Width = cardWidth;
            moduleList.Columns[index].ReadOnly = true;
            moduleList.Columns[index].Resizable = DataGridViewTriState.False;
            moduleList[index, 0].Selected = false;
            moduleList.Columns[index].Tag = typeObject;
            moduleList[index, 0].Value = typeObject.ToString();

            if (typeObject == NoCard)
            {
                moduleList[index, 0].Style.BackColor = Color.Black;
                return;
            }

            GetInformationFunction(index - 1, (int)AMServiceRequests.REQ_GetIOModuleName, _valueBuilder);
            moduleList[index, 0].Value = _valueBuilder.ToString();
            moduleList[index, 0].ToolTipText = moduleList[index, 0].Value + cardToolTip;

        }

        const int KEEP_ALIVE_INTERVAL = 30000;          // time in milliseconds between keep alive messages

        /// <summary>
        /// The interval is restarted before the request is sent; slot -1 with REQ_GetControlInfo is
        /// the same request ShowInfo makes for the CPU.
        /// </summary>
        void KeepAliveMessage(object source, EventArgs e)
        {
            ResetKeepAlive();
            GetInformationFunction(-1, (int)AMServiceRequests.REQ_GetControlInfo, _valueBuilder);       // send a very light service request (for session keep alive)
        }

        /// <summary>
        /// Stop then Start restarts the countdown from the full interval. The Enabled check keeps a
        /// timer switched off by enableInterface(false) from being turned back on, since Start
        /// would enable it.
        /// </summary>
        void ResetKeepAlive()
        {
            if (_keepAliveTimer.Enabled)
            {
                _keepAliveTimer.Interval = KEEP_ALIVE_INTERVAL;
                _keepAliveTimer.Stop();
                _keepAliveTimer.Start();
            }
        }

        void okButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Data cells are drawn by hand with the text rotated 270 degrees about the cell's
        /// bottom-left corner, so module names read bottom to top in the tall, narrow cells; header
        /// cells (RowIndex -1) keep default painting.
        /// </summary>
        private void moduleList_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                e.PaintBackground(e.CellBounds, true);
                e.Graphics.TranslateTransform(e.CellBounds.Left, e.CellBounds.Bottom);
                e.Graphics.RotateTransform(270);

                e.Graphics.DrawString(e.FormattedValue.ToString(), e.CellStyle.Font, Brushes.Black, 5, 5);
                e.Graphics.ResetTransform();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Column index of the current cell when it is selected, otherwise -1, which every Is*Card
        /// check rejects before indexing Columns.
        /// </summary>
        int SelectedSlot
        {
            get
            {
                if (moduleList.ColumnCount > 0 && moduleList.CurrentCell.Selected)
                    return moduleList.CurrentCell.ColumnIndex;
                else
                    return -1;
            }
            set
            {
                if (moduleList.ColumnCount > 0)
                    moduleList[value, 0].Selected = true;
            }
        }

        /// <summary>
        /// Smart and XT IO modules both count as smart; slot &gt; 0 excludes column 0 and -1.
        /// </summary>
        bool IsSmartCard(int slot)
        {
            return slot > 0 && (moduleList.Columns[slot].Tag == SmartCard || moduleList.Columns[slot].Tag == XT_IOModule);
        }

        /// <summary>
        /// Unlike the other checks this accepts column 0, and an XT CPU module in any other column
        /// also counts as CPU.
        /// </summary>
        bool IsCPUCard(int slot)
        {
            return slot >= 0 && (moduleList.Columns[slot].Tag == CPUCard || moduleList.Columns[slot].Tag == XT_CPUModule);
        }


        bool IsOldCard(int slot)
        {
            return slot > 0 && moduleList.Columns[slot].Tag as Object == OldCard;
        }

        bool SmartCardSelected
        {
            get { return IsSmartCard(SelectedSlot); }
        }

        bool IOCardSelected
        {
            get { return IsSmartCard(SelectedSlot) || IsOldCard(SelectedSlot); }
        }

        bool CPUCardSelected
        {
            get { return IsCPUCard(SelectedSlot); }
        }

        /// <summary>
        /// Chooses its request from the selected column: the CPU gets control info at slot -1, an
        /// IO module gets module info at column-1, and anything else shows only the cell text and
        /// sends nothing. The keep-alive restarts only when a request was sent.
        /// </summary>
        void ShowInfo()
        {
            bool bNewStatus = true;
            var cursor = Cursor;
            Cursor = Cursors.WaitCursor;

            if (CPUCardSelected)
            {
                GetInformationFunction(-1, (int)AMServiceRequests.REQ_GetControlInfo, _valueBuilder);
                Information.Text = _valueBuilder.ToString();
            }
            else if (IOCardSelected)
            {
                var slot = SelectedSlot - 1;
                GetInformationFunction(slot, (int)AMServiceRequests.REQ_GetIOModuleInfo, _valueBuilder);
                var text = _valueBuilder.ToString();

                // Example: column 3 gives slot 2, and slot+2 = 4 yields "A4", the name AddSlot
                // gave that column.
                if (text.Length == 0)               // no response is not uncommon
                {
                    if (SmartCardSelected)
                        text = string.Format("A{0} did not respond to GetIOModuleInfo request", (slot + 2).ToString());
                    else
                        text = moduleList[SelectedSlot, 0].Value.ToString();
                }
                else
                    text = _valueBuilder.ToString();

                Information.Text = text;

                // The module name is fetched again, so the cell label is refreshed on every
                // selection.
                GetInformationFunction(slot, (int)AMServiceRequests.REQ_GetIOModuleName, _valueBuilder);
                moduleList[SelectedSlot, 0].Value = _valueBuilder.ToString();
            }
            else
            {
                bNewStatus = false;
                if (SelectedSlot >= 0)
                    Information.Text = moduleList[SelectedSlot, 0].Value.ToString();
                else
                    Information.Text = "";
            }

            if (bNewStatus)
                ResetKeepAlive();

            Cursor = cursor;
        }

        /// <summary>
        /// Runs only for smart modules; the up-to-date answer is copied into the box before the
        /// second request reuses the buffer.
        /// </summary>
        void detailsButton_Click(object sender, EventArgs e)
        {
            Cursor cursor = Cursor;
            Cursor = Cursors.WaitCursor;
            if (SmartCardSelected)
            {
                GetInformationFunction(SelectedSlot - 1, (int)AMServiceRequests.UserREQ_IsModuleUpToDate, _valueBuilder);
                Information.Text = "******************************\r\n";
                Information.Text += "* IsModuleUptoDate = \"" + _valueBuilder.ToString() + "\" *\r\n";
                Information.Text += "******************************\r\n\r\n";
                GetInformationFunction(SelectedSlot - 1, (int)AMServiceRequests.REQ_GetIOModuleFullDetails, _valueBuilder);
                Information.Text += _valueBuilder.ToString();
            }
            Cursor = cursor;
        }

        /// <summary>
        /// Disabling also stops the keep-alive and disables the whole form, and FormClosing uses
        /// that state to refuse closing. Enabling stops status polling, hides the progress bar and
        /// sets the keep-alive interval to 1 ms so it fires almost at once; that tick's
        /// ResetKeepAlive restores 30000.
        /// </summary>
        void enableInterface(bool enable)
        {
            detailsButton.Enabled = moduleDetailsToolStripMenuItem.Enabled = enable && SmartCardSelected;
            servicePackButton.Enabled = enable && SmartCardSelected;
            moduleList.Enabled = enable;
            refreshButton.Enabled = enable;
            Cursor = enable ? Cursors.Default : Cursors.WaitCursor;
            _keepAliveTimer.Enabled = enable;
            if (enable)
            {
                if (_statusUpdateTimer != null)
                    _statusUpdateTimer.Enabled = false;
                progressBar1.SendToBack();
                progressBar1.Hide();
                progressBar1.Enabled = false;
                _keepAliveTimer.Interval = 1;           // get back into sync for updated status
            }
            Enabled = enable;
        }

        /// <summary>
        /// Field separator for status replies; also trimmed from their end in OnStatusUpdateFire.
        /// </summary>
        static readonly char separator = DIO.Separator;

        /// <summary>
        /// ApplicationStopped becomes true only when the reply has at least two fields and the
        /// first is "Stopped"; e.g. "Stopped" with no separator leaves it false.
        /// </summary>
        void UpdateSPReadyStates()
        {
            GetInformationFunction(SelectedSlot - 1, (int)AMServiceRequests.REQ_GetAppStatus, _valueBuilder);
            var splits = _valueBuilder.ToString().Split(separator);
            ApplicationStopped = false;
            if (splits.Length >= 2)
                ApplicationStopped = splits[0] == "Stopped";
        }

        /// <summary>
        /// Parsed from the first field of a status reply, so the order fixes the numbers: e.g. "3"
        /// is Complete, "4" is Error.
        /// </summary>
        enum StatusType {
            None,
            InProcess,
            Programming,
            Complete,
            Error,
            Loading
        };

        /// <summary>
        /// State of the running service pack: _servicePackSlot is -1 for the CPU and column-1
        /// otherwise, and an empty _currentFilePath means no file has been reported yet.
        /// </summary>
        StatusType _servicePackStatus = StatusType.None;
        Timer _statusUpdateTimer;
        int _servicePackSlot;
        string _currentFilePath;
        int _startOfCurrentFile;
        int _endOfCurrentFile;

        bool _allowServicePack;
        bool ApplicationStopped;
        bool _cyberSecure;

        /// <summary>
        /// Checks run in order: account permission, stopped application, then CPU packs only on
        /// secure controls. The form is disabled before the callback runs; a false result
        /// re-enables it at once, and a true one leaves it disabled until the pack finishes through
        /// ResumeServicePack and the status timer.
        /// </summary>
        void servicePackButton_Click(object sender, EventArgs e)
        {
            UpdateSPReadyStates();

            var title = "Apply Service Pack";
            if (!_allowServicePack)
            {
                MessageBox.Show("Insufficient account credentials for service pack application   ", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!ApplicationStopped) {
                MessageBox.Show("Application must be stopped before service pack is applied    ", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            if (!_cyberSecure && IsCPUCard(SelectedSlot)){
                MessageBox.Show("CPU Service Packs only allowed on secure controls   ", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (IsCPUCard(SelectedSlot))
                _servicePackSlot = -1;
            else
                _servicePackSlot = SelectedSlot - 1;
            _currentFilePath = "";
            _startOfCurrentFile = 0;
            _endOfCurrentFile = 0;
            Information.Text = "Loading Service Pack...  ";
            enableInterface(false);         // do not allow user manipulation of controls while service pack is in progress or starting

            if (!ServicePackFunction(_servicePackSlot))
            {
                Information.Text = "Unable to load Service Pack";
                enableInterface(true);
            }
            // else wait for OnStatusUpdateFire
        }

        /// <summary>
        /// Polls the pack status every 1000 ms after a 1 ms first tick and keeps going while the
        /// status is neither Complete nor Error. Any exception in parsing or display, such as a
        /// missing field or a non-numeric status, becomes an Error carrying the raw reply text.
        /// </summary>
        void OnStatusUpdateFire(object source, EventArgs e)
        {
            string errorString = "";
            string phase = "";
            var trim = new[] { '\r', separator };

            _statusUpdateTimer.Interval = 1000;     // back to normal service rate
            try
            {
                if (!Information.Text.Contains("\r\nExecuting Service Pack...\r\n"))
                    Information.Text += "\r\nExecuting Service Pack...\r\n";

                // request status from the app
                GetInformationFunction(_servicePackSlot, (int)AMServiceRequests.REQ_GetUpdateIOModuleStatus, _valueBuilder);
                // Trailing '\r' and separators are trimmed first so a trailing separator adds no
                // empty last field.
                phase = _valueBuilder.ToString().TrimEnd(trim);
                var splits = phase.Split(separator);
                _servicePackStatus = (StatusType) Convert.ToInt32(splits[0]);
                if (_servicePackStatus == StatusType.Programming)
                {
                    if (splits.Length > 3)
                    {
                        // programming status needs: status, start position, end position, file path
                        if (_currentFilePath != splits[3])        // new file?
                        {
                            if (_currentFilePath.Length == 0)       // first file
                            {
                                progressBar1.Enabled = true;
                                progressBar1.BringToFront();
                                progressBar1.Show();
                            }
                            else
                                Information.Text += "done.\r\n";
                            _currentFilePath = splits[3];
                            // Only the part after the last '/' is shown, e.g. "a/b/fw.bin" shows
                            // as "fw.bin".
                            string path = _currentFilePath.Contains('/') ? _currentFilePath.Substring(_currentFilePath.LastIndexOf('/') + 1) : _currentFilePath;
                            Information.Text += "Programming " + path + "...";
                            _startOfCurrentFile = Convert.ToInt32(splits[1]);
                            _endOfCurrentFile = Convert.ToInt32(splits[2]);
                            if ((_endOfCurrentFile - _startOfCurrentFile) <= 0)
                                throw new Exception("Invalid file size reported");
                        }
                        var current = Convert.ToInt32(splits[1]);
                        if (current < _startOfCurrentFile)
                            throw new Exception("Invalid file position reported");
                        // The first reply for a file sets start from the same field as current,
                        // giving 0%. Example: start 1000, end 3000, later position 2500 gives
                        // 100*1500/2000 = 75. A position beyond end gives a value above 100, which
                        // ProgressBar.Value rejects by throwing, so the catch reports it as an
                        // error.
                        var percent = 100 * (current - _startOfCurrentFile) / (_endOfCurrentFile - _startOfCurrentFile);
                        if (progressBar1.Value != percent)
                            progressBar1.Value = percent;
                    }
                    else
                        Information.Text += '!' + "!! [ " + _valueBuilder.ToString() + " ]\r\n";
                }
                else if (_servicePackStatus == StatusType.Error) {
                    errorString = splits[1];
                }
            }
            catch (Exception error)
            {
                errorString = "AppManager problem(" + phase + "): " + error.Message;
                _servicePackStatus = StatusType.Error;
            }

            if (_servicePackStatus == StatusType.Complete)
                FinishSP("done." + "\r\nProgramming successfully completed.");
            else if (_servicePackStatus == StatusType.Error)
                FinishSP("\r\nProgramming failed" + (errorString.Length > 0 ? ":  " + errorString + "." : "."));
        }

        /// <summary>
        /// Reports code 12 with parameter 0 and re-enables the form, which also stops the status
        /// timer.
        /// </summary>
        void FinishSP(string description)
        {
            Information.Text += description;
            FinishedFunction(12, 0);            // "finished" indicated by function 12, parameter = 0 (done) or 1 (requires refresh)
            enableInterface(true);
        }

        /// <summary>
        /// A CPU pack (slot -1) is reported finished straight away; for an IO slot a new polling
        /// timer starts with a 1 ms interval, so the first status request goes out almost at once.
        /// </summary>
        public void ResumeServicePack()
        {
            if (_servicePackSlot < 0)           // CPU slot (0 slot)
            {
                Information.Text = "Service Pack applied";
                FinishedFunction(12, 0);
                enableInterface(true);
                return;
            }

            _servicePackStatus = StatusType.InProcess;
            _statusUpdateTimer = new Timer();
            _statusUpdateTimer.Tick += OnStatusUpdateFire;
            _statusUpdateTimer.Interval = 1;
            _statusUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Buttons and menu items follow whether a smart module is selected, before the info text
        /// is refreshed.
        /// </summary>
        void moduleList_SelectionChanged(object sender,EventArgs e)
        {
            detailsButton.Enabled = moduleDetailsToolStripMenuItem.Enabled = SmartCardSelected;
            servicePackButton.Enabled = moduleServicePackToolStripMenuItem.Enabled = SmartCardSelected;

            ShowInfo();
        }

        /// <summary>
        /// The form's width beyond the grid, plus 4, is kept as a margin. Example: if that margin
        /// is 44 and there are 5 columns of 25, 125 + 44 = 169 is raised to the 186 minimum width.
        /// The grid is anchored left and right, so it widens with the form.
        /// </summary>
        void ModuleExplorer_Load(object sender, EventArgs e)
        {
            moduleList[0, 0].Selected = false;
            int extra = Width - moduleList.Width + 4;
            Width = Math.Max(MinimumSize.Width, moduleList.Columns.Count * cardWidth + extra);
            Information.Text = "";
            UpdateSPReadyStates();
        }

        /// <summary>
        /// A disabled form means a service pack is in progress, so the close is cancelled;
        /// otherwise code 42 reports Done (0) or Refresh (1).
        /// </summary>
        void ModuleExplorer_FormClosing(object sender, FormClosingEventArgs e)
        {
            _keepAliveTimer.Enabled = false;
            if (!Enabled)
            {
                e.Cancel = true;
                return;
            }
            Instance = null;
            FinishedFunction(42, (int)_finishedState);         // closing explorer window indicated by function 42, parameter = 0 (done) or 1 (restart)
        }

        /// <summary>
        /// _finishedState is set before Close so that FormClosing reports Refresh.
        /// </summary>
        void refreshButton_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            _finishedState = FinishedState.Refresh;
            Close();
        }

        /// <summary>
        /// A right-click selects the column under the pointer and runs the selection handler before
        /// the context menu opens, so menu states match that column.
        /// </summary>
        void moduleList_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                SelectedSlot = e.ColumnIndex;
                moduleList_SelectionChanged(sender,e);
            }
        }

        private void ModuleExplorer_HelpButtonClicked(object sender, CancelEventArgs e)
        {
            Utility.ShowHelp(this, "Module Explorer");
        }

        /// <summary>
        /// Disposes the designer's components container, which owns the context menu and tooltip.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout: a single 25-pixel column A1, 180-pixel rows for the rotated
        /// text, no scroll bars, and the grid and button events; the context-menu items are wired
        /// separately in InitMenuItems.
        /// </summary>
        void InitializeComponent()
        {
            components = new Container();
            var rowHeaderStyle = new DataGridViewCellStyle();
            var resources = new ComponentResourceManager(typeof(ModuleExplorer));
            moduleList = new DataGridView();
            A1 = new DataGridViewTextBoxColumn();
            contextMenuStrip1 = new ContextMenuStrip(components);
            moduleDetailsToolStripMenuItem = new ToolStripMenuItem();
            moduleServicePackToolStripMenuItem = new ToolStripMenuItem();
            refreshExplorerToolStripMenuItem = new ToolStripMenuItem();
            detailsButton = new Button();
            servicePackButton = new Button();
            Information = new TextBox();
            progressBar1 = new ProgressBar();
            panel1 = new Panel();
            refreshButton = new Button();
            toolTip1 = new ToolTip(components);
            ((ISupportInitialize)moduleList).BeginInit();
            contextMenuStrip1.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();

            // moduleList
            moduleList.AllowUserToAddRows = false;
            moduleList.AllowUserToDeleteRows = false;
            moduleList.AllowUserToResizeColumns = false;
            moduleList.AllowUserToResizeRows = false;
            moduleList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            moduleList.BorderStyle = BorderStyle.Fixed3D;
            moduleList.CellBorderStyle = DataGridViewCellBorderStyle.Raised;
            moduleList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            moduleList.Columns.AddRange(new DataGridViewColumn[] { A1 });
            moduleList.ContextMenuStrip = contextMenuStrip1;
            moduleList.EditMode = DataGridViewEditMode.EditProgrammatically;
            moduleList.Location = new Point(12, 12);
            moduleList.MultiSelect = false;
            moduleList.Name = "moduleList";
            moduleList.ReadOnly = true;
            rowHeaderStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeaderStyle.BackColor = SystemColors.Control;
            rowHeaderStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0, true);
            rowHeaderStyle.ForeColor = SystemColors.WindowText;
            rowHeaderStyle.SelectionBackColor = SystemColors.Highlight;
            rowHeaderStyle.SelectionForeColor = SystemColors.HighlightText;
            rowHeaderStyle.WrapMode = DataGridViewTriState.True;
            moduleList.RowHeadersDefaultCellStyle = rowHeaderStyle;
            moduleList.RowHeadersVisible = false;
            moduleList.RowTemplate.Height = 180;
            moduleList.RowTemplate.ReadOnly = true;
            moduleList.ScrollBars = ScrollBars.None;
            moduleList.Size = new Size(280, 198);
            moduleList.TabIndex = 3;
            moduleList.CellMouseDown += moduleList_CellMouseDown;
            moduleList.CellPainting += moduleList_CellPainting;
            moduleList.SelectionChanged += moduleList_SelectionChanged;

            // A1
            A1.HeaderText = "1";
            A1.MinimumWidth = 25;
            A1.Name = "A1";
            A1.ReadOnly = true;
            A1.Resizable = DataGridViewTriState.False;
            A1.Width = 25;

            // contextMenuStrip1
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                moduleDetailsToolStripMenuItem,
                moduleServicePackToolStripMenuItem,
                refreshExplorerToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(189, 70);

            // moduleDetailsToolStripMenuItem
            moduleDetailsToolStripMenuItem.Image = Properties.Resources.PropertiesHS;
            moduleDetailsToolStripMenuItem.Name = "moduleDetailsToolStripMenuItem";
            moduleDetailsToolStripMenuItem.Size = new Size(188, 22);
            moduleDetailsToolStripMenuItem.Text = "Module Details";

            // moduleServicePackToolStripMenuItem
            moduleServicePackToolStripMenuItem.Image = Properties.Resources.server_from_client;
            moduleServicePackToolStripMenuItem.Name = "moduleServicePackToolStripMenuItem";
            moduleServicePackToolStripMenuItem.Size = new Size(188, 22);
            moduleServicePackToolStripMenuItem.Text = "Module Service Pack...";

            // refreshExplorerToolStripMenuItem
            refreshExplorerToolStripMenuItem.Image = Properties.Resources.Refresh;
            refreshExplorerToolStripMenuItem.Name = "refreshExplorerToolStripMenuItem";
            refreshExplorerToolStripMenuItem.Size = new Size(188, 22);
            refreshExplorerToolStripMenuItem.Text = "Refresh Explorer";

            // detailsButton
            detailsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            detailsButton.Enabled = false;
            detailsButton.Image = Properties.Resources.PropertiesHS;
            detailsButton.Location = new Point(13, 443);
            detailsButton.Name = "detailsButton";
            detailsButton.Size = new Size(47, 42);
            detailsButton.TabIndex = 5;
            toolTip1.SetToolTip(detailsButton, "Show Details for selected IO module");
            detailsButton.UseVisualStyleBackColor = true;
            detailsButton.Click += detailsButton_Click;

            // servicePackButton
            servicePackButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            servicePackButton.Enabled = false;
            servicePackButton.Image = Properties.Resources.server_from_client24x24;
            servicePackButton.Location = new Point(66, 443);
            servicePackButton.Name = "servicePackButton";
            servicePackButton.Size = new Size(47, 42);
            servicePackButton.TabIndex = 6;
            toolTip1.SetToolTip(servicePackButton, "Apply Service Pack to selected IO module");
            servicePackButton.UseVisualStyleBackColor = true;
            servicePackButton.Click += servicePackButton_Click;

            // Information
            Information.AcceptsReturn = true;
            Information.AcceptsTab = true;
            Information.Dock = DockStyle.Fill;
            Information.Font = new Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Information.Location = new Point(0, 0);
            Information.Multiline = true;
            Information.Name = "Information";
            Information.ReadOnly = true;
            Information.ScrollBars = ScrollBars.Vertical;
            Information.Size = new Size(279, 206);
            Information.TabIndex = 2;

            // progressBar1
            progressBar1.Dock = DockStyle.Bottom;
            progressBar1.Enabled = false;
            progressBar1.Location = new Point(0, 183);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(279, 23);
            progressBar1.TabIndex = 7;
            progressBar1.Visible = false;

            // panel1
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.Controls.Add(progressBar1);
            panel1.Controls.Add(Information);
            panel1.Location = new Point(13, 217);
            panel1.Name = "panel1";
            panel1.Size = new Size(279, 206);
            panel1.TabIndex = 8;

            // refreshButton
            refreshButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            refreshButton.DialogResult = DialogResult.Abort;
            refreshButton.Image = (Image)resources.GetObject("refreshButton.Image");
            refreshButton.Location = new Point(245, 443);
            refreshButton.Name = "refreshButton";
            refreshButton.Size = new Size(47, 42);
            refreshButton.TabIndex = 9;
            toolTip1.SetToolTip(refreshButton, "Refresh Module Explorer");
            refreshButton.UseVisualStyleBackColor = true;
            refreshButton.Click += refreshButton_Click;

            // ModuleExplorer
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(304, 497);
            Controls.Add(panel1);
            Controls.Add(moduleList);
            Controls.Add(detailsButton);
            Controls.Add(refreshButton);
            Controls.Add(servicePackButton);
            HelpButton = true;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(186, 320);
            Name = "ModuleExplorer";
            Text = "Module Explorer";
            Load += ModuleExplorer_Load;
            HelpButtonClicked += ModuleExplorer_HelpButtonClicked;
            FormClosing += ModuleExplorer_FormClosing;
            ((ISupportInitialize)moduleList).EndInit();
            contextMenuStrip1.ResumeLayout(false);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
