/*
 * Shows certificate, PEM and key files from the control and from the PC in a DataGrid whose rows
 * live in an observable collection. Each file is parsed with Chilkat in AddCertificateFile and
 * then added, or merged into an existing row that has the same file name and control folder. A
 * one-shot 200 ms timer then rebinds the grid on the UI thread. Upload and removal need account
 * level 15 or higher. Below that, the dialog asks for an Administrator login and records the
 * requested operation, and the static PerformPendingAdministratorCommands replays it once the
 * login succeeds. Upload results come back through the static Instance, which the constructor sets
 * and closing clears.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SecureShell;

namespace BelroVia.Views
{
    public partial class CertificatesDialog: Window
    {
        /// <summary>
        /// One grid row. The classification flags are derived only in the constructor, from the
        /// file extension and the control folder. Assigning properties later, as AddCertificate
        /// does for an existing row, leaves every flag as it was. The properties raise no change
        /// notifications, so edits appear only after the grid is rebound.
        /// </summary>
        public class CertificateRow
        {
            public string FileName { get; set; }
            public string FileDate { get; set; }
            public string ControlFolder { get; set; }
            public string LocalFolder { get; set; }
            public string Subject { get; set; }
            public string PkiFingerprint { get; set; }
            public string Issuer { get; set; }
            public string SerialNumber { get; set; }
            public string ValidityPeriod { get; set; }
            public ValidityState Validity { get; set; }
            public string DigitalSignature { get; set; }
            public string SignatureAlgorithm { get; set; }
            public string Description { get; set; }
            public bool IsControlOwnerCertificateFile { get; set; }
            public bool IsControlSatFile { get; set; }
            public bool IsValidControlOwnerFile { get; set; }
            public bool IsValidControlSatFile { get; set; }
            public bool IsLocalFile { get; set; }
            public bool IsPEMFile { get; set; }
            public bool IsKeyFile { get; set; }
            public bool IsCertificateFile { get; set; }
            public bool IsPrematureCertificate { get; set; }
            public bool IsExpiredCertificate { get; set; }
            public bool Highlight { get; set; }
            public CertificateRow(string fileName, string fileDate, string controlFolder, string localFolder, string subject, 
                string pkiFingerprint, string issuer, string serialNumber, string validityPeriod, ValidityState validity, 
                string digitalSignature, string signatureAlgorithm, string description)
            {
                FileName = fileName;
                FileDate = fileDate;
                ControlFolder = controlFolder;
                LocalFolder = localFolder;
                Subject = subject;
                PkiFingerprint = pkiFingerprint;
                Issuer = issuer;
                SerialNumber = serialNumber;
                ValidityPeriod = validityPeriod;
                Validity = validity;
                DigitalSignature = digitalSignature;
                SignatureAlgorithm = signatureAlgorithm;
                Description = description;
                // MIXED and UNKNOWN leave both of these flags false, so such rows are treated like
                // valid ones by the Valid* flags below.
                IsPrematureCertificate = validity == ValidityState.PREMATURE;
                IsExpiredCertificate = validity == ValidityState.EXPIRED;
                // IsCertificateFile is not part of this chain but starts false by default. At most
                // one of the three extension flags ends up true.
                IsControlOwnerCertificateFile = IsControlSatFile = IsLocalFile = IsKeyFile = IsPEMFile = false;
                // Extension tests ignore case. For example, "CA.PEM" sets IsPEMFile, "owner.cer"
                // sets IsCertificateFile, and "notes.txt" leaves all three flags false.
                if (fileName.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
                    IsPEMFile = true;
                else if (fileName.EndsWith(".key", StringComparison.OrdinalIgnoreCase))
                    IsKeyFile = true;
                else
                    IsCertificateFile = fileName.EndsWith(".crt", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".der", StringComparison.OrdinalIgnoreCase);
                // A row counts as local only when it has no control folder (null or empty).
                IsLocalFile = string.IsNullOrEmpty(controlFolder);
                // The owner test is a case-insensitive substring match on the folder path. PEM and
                // key files are excluded, so they are never owner or SAT files even when they sit
                // in a control folder.
                IsControlOwnerCertificateFile = !string.IsNullOrEmpty(controlFolder) && controlFolder.Contains("Owner", StringComparison.OrdinalIgnoreCase) && !IsPEMFile && !IsKeyFile;
                // SAT is the fallback for any other file in a non-empty control folder, including
                // files whose extension is not a certificate extension.
                IsControlSatFile = !string.IsNullOrEmpty(controlFolder) && !IsControlOwnerCertificateFile && !IsPEMFile && !IsKeyFile;
                // The validity exclusions here use only the expired and premature flags. An
                // UNKNOWN or MIXED owner certificate therefore still counts as valid.
                IsValidControlOwnerFile = IsControlOwnerCertificateFile && !IsExpiredCertificate && !IsPrematureCertificate && !IsPEMFile && !IsKeyFile;
                IsValidControlSatFile = IsControlSatFile && !IsExpiredCertificate && !IsPrematureCertificate && !IsPEMFile && !IsKeyFile;
            }
            /// <summary>
            /// Builds the tooltip from the first matching case: expired, premature, owner, SAT,
            /// local. If none matches, only the quoted name prefix is left. For example, an expired
            /// "a.crt" gets "\"a.crt\": Expired certificate!". OnLoadingRow calls this each time a
            /// row is loaded, so the tip follows the row's current data item.
            /// </summary>
            public void EstablishTooltip(DataGridRow gridRow)
            {
                string spec = "\"" + FileName + "\": ", tt = spec;
                if (IsExpiredCertificate)
                    tt = spec + "Expired certificate!";
                else if (IsPrematureCertificate)
                    tt = spec + "Premature certificate!";
                else if (IsControlOwnerCertificateFile)
                {
                    tt = spec + "Owner ";
                    // The owner subtype comes from the folder path. For example, a folder
                    // containing "keys/public" yields "Owner public key certificate on the
                    // control", and a folder containing "device" yields "Owner device certificate
                    // on the control".
                    if (ControlFolder.Contains("keys/public", StringComparison.OrdinalIgnoreCase))
                        tt += PUBLIC_KEY.ToLower() + " ";
                    else if (ControlFolder.Contains("keys/private", StringComparison.OrdinalIgnoreCase))
                        tt += PRIVATE_KEY.ToLower() + " ";
                    else
                        tt += (ControlFolder.Contains("device", StringComparison.OrdinalIgnoreCase) ? "device" : "trust") + " ";
                    tt += "certificate on the control";
                }
                else if (IsControlSatFile)
                {
                    // A folder containing "ww-keys" takes precedence. Otherwise the file name
                    // decides between "SAT" and "Trust".
                    if (ControlFolder.Contains("ww-keys", StringComparison.OrdinalIgnoreCase))
                        tt = spec + "SAT device ";
                    else if (FileName.Contains("device", StringComparison.OrdinalIgnoreCase))
                        tt = spec + "SAT ";
                    else
                        tt = spec + "Trust ";
                    tt += "certificate on the control";
                }
                else if (IsLocalFile)
                    tt = spec + "Local file certificate (stored on the PC)";
                ToolTip.SetTip(gridRow, tt);
            }
        }
        /// <summary>
        /// Remembers which administrator-only action to repeat after an asynchronous login
        /// completes.
        /// </summary>
        public enum PendingOperation { NONE, UPLOAD_FILE, REMOVE_FILE };
        /// <summary>
        /// MIXED marks a PEM file whose certificates disagree on validity. UNKNOWN marks masked
        /// rows, that is private keys and files that could not be parsed or read.
        /// </summary>
        public enum ValidityState { VALID, PREMATURE, EXPIRED, MIXED, UNKNOWN };
        /// <summary>
        /// Rows are keyed by FileName plus ControlFolder, compared without case. Adding a file with
        /// an existing key updates that row instead of adding a second one.
        /// </summary>
        readonly ObservableCollection<CertificateRow> _certificates;
        /// <summary>
        /// Null when the dialog has no control. The upload, removal and administrator paths then do
        /// nothing.
        /// </summary>
        readonly ZalvaniaManager.ControlInterface? _controlInterface;
        const string WINDOWS_UPLOADARROW = "🡽";
        const string LINUX_UPLOADARROW = "↑";
        /// <summary>
        /// Set by CheckForAdministrator when login credentials are submitted. Reset to NONE only by
        /// PerformPendingAdministratorCommands after it has dispatched the operation.
        /// </summary>
        PendingOperation _pendingAdministratorOperation = PendingOperation.NONE;
        /// <summary>
        /// The row selected when login was requested. RemoveSelectedFile reselects it when the
        /// replayed removal finds no selection.
        /// </summary>
        CertificateRow? _pendingAdministratorOperand = null;
        /// <summary>
        /// One-shot timer used to batch grid rebinds; see ScheduleGridRefresh.
        /// </summary>
        readonly System.Timers.Timer _updateCertificateList;
        /// <summary>
        /// Static link so that static callbacks can reach the dialog. The most recently constructed
        /// dialog wins, and the field is cleared on close.
        /// </summary>
        static CertificatesDialog? Instance;
        /// <summary>
        /// Upload completion callbacks are ignored unless this flag is set. The flag and the source
        /// folder describe one upload at a time.
        /// </summary>
        bool _waitingForFileUploadResult = false;
        /// <summary>
        /// Kept because the completion callback supplies only the file name. FinishedFileUpload
        /// rebuilds the local path from this folder and that name.
        /// </summary>
        string _uploadSourceFolder = "";
        const string FAILED_TO_READ_FILE = "Unable to read file";
        const string FAILED_TO_PARSE_FILE = "Unknown file format";
        const string NOT_APPLICABLE = "N/A";
        const string DateFormatString = "yyyy/MM/dd";
        public const string DateTimeFormatString = "yyyy/MM/dd HH:mm:ss";
        const string PUBLIC_KEY = "Public key";
        const string PRIVATE_KEY = "Private key";
        const string PEM_FILE = "PEM file";
        const string CERTIFICATE_FILE = "Certificate file";
        /// <summary>
        /// Mask text shown in place of hidden or unavailable fields: 12 block characters on Windows
        /// and 17 elsewhere. It is a property, so each read builds a new string.
        /// </summary>
        static string PRIVATE => new string('░', OperatingSystem.IsWindows() ? 12 : 17);
        public CertificatesDialog()
        {
            InitializeComponent();
            _certificates = new();
            CertificateGrid.ItemsSource = _certificates;
            // The tunnel strategy runs OnKeyPressed before the grid and other child controls
            // handle the key, so F1, F5 and Delete reach it first.
            AddHandler(KeyDownEvent, OnKeyPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            PointerMoved += OnPointerMoved;
            CertificatesDialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            CertificateGrid.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
            CertificateGrid.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            // With AutoReset false, each Start produces exactly one Elapsed event.
            _updateCertificateList = new System.Timers.Timer(200) { AutoReset = false };
            _updateCertificateList.Elapsed += OnScheduledRefresh;
            _pendingAdministratorOperation = PendingOperation.NONE;
            Instance = this;
        }
        public void OnPointerMoved(object? sender, PointerEventArgs e) => ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);
        /// <summary>
        /// Fills the grid by handing this dialog to RetrieveCertificateFiles, which reports files
        /// back through the Add* methods. Only rows added before that call returns count toward the
        /// single-row auto-select.
        /// </summary>
        public CertificatesDialog(ZalvaniaManager.ControlInterface? controlInterface) : this()
        {
            // Removal stays disabled until OnSelectionChanged sees a selection.
            RemoveFileButton.IsEnabled = RemoveFileMenuItem.IsEnabled = false;
            _controlInterface = controlInterface;
            _controlInterface?.RetrieveCertificateFiles(this);
            if (_certificates.Count == 1)
                CertificateGrid.SelectAll();
        }
        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the rebind is marshalled to the UI thread
        /// through DoInvoke.
        /// </summary>
        void OnScheduledRefresh(object? sender, System.Timers.ElapsedEventArgs e) =>
            ZalvaniaManager.MainWindow.DoInvoke(() => RefreshGrid());
        /// <summary>
        /// Both removal controls are enabled whenever at least one row is selected.
        /// </summary>
        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            RemoveFileButton.IsEnabled = RemoveFileMenuItem.IsEnabled = CertificateGrid.SelectedItems.Count > 0;
        /// <summary>
        /// Restarting the timer pushes the refresh back on every call, so a burst of adds causes a
        /// single rebind. For example, ten files added 50 ms apart trigger one refresh 200 ms after
        /// the tenth.
        /// </summary>
        void ScheduleGridRefresh()
        {
            _updateCertificateList.Stop();
            _updateCertificateList.Start();
        }
        /// <summary>
        /// Records a file that could not be parsed. Every detail field is masked, validity is
        /// UNKNOWN and the description is "Unknown file format". Returns false only when an
        /// exception was logged.
        /// </summary>
        public bool AddUnrecognizedFile(string fileName, string fileDate, string controlFolder, string localFolder)
        {
            try
            {
                var pri = PRIVATE;
                var existing = _certificates.FirstOrDefault(c => c.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase) && c.ControlFolder.Equals(controlFolder, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {   // update
                    // The message names the control folder, or the local folder when the row has
                    // no control folder.
                    var folder = string.IsNullOrEmpty(controlFolder) ? localFolder : controlFolder;
                    ZalvaniaManager.MainWindow.AddTabWindowMessage("Updating existing certificate information for " + Utility.CombinePath(folder, fileName) + "." +
                        Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Attention);
                    existing.FileDate = fileDate;
                    existing.LocalFolder = localFolder;
                    existing.Subject = pri;
                    existing.PkiFingerprint = pri;
                    existing.Issuer = pri;
                    existing.SerialNumber = pri;
                    existing.ValidityPeriod = pri;
                    existing.Validity = ValidityState.UNKNOWN;
                    existing.DigitalSignature = pri;
                    existing.SignatureAlgorithm = pri;
                    existing.Description = FAILED_TO_PARSE_FILE;
                }
                else
                    _certificates.Add(new CertificateRow(fileName, fileDate, controlFolder, localFolder, pri, pri, pri,
                        pri, pri, ValidityState.UNKNOWN, pri, pri, FAILED_TO_PARSE_FILE));
                // Rebinding is needed even for an updated row, because its setters do not notify
                // the grid.
                ScheduleGridRefresh();
                return true;
            }
            catch (Exception e)
            {
                ZalvaniaManager.MainWindow.AddTabWindowMessage("Failed to add certificate to the dialog: " + e.Message +
                    Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Error);
                return false;
            }
        }
        /// <summary>
        /// Inserts or updates a row with parsed details, using the same FileName plus ControlFolder
        /// key as AddUnrecognizedFile. Exceptions are logged and reported as false.
        /// </summary>
        public bool AddCertificate(string fileName, string fileDate, string controlFolder, string localFolder, string subject, 
            string pkiFingerprint, string issuer, string serialNumber, string validityPeriod, ValidityState validity, string digitalSignature, 
            string signatureAlgorithm, string description)
        {
            try
            {
                var existing = _certificates.FirstOrDefault(c => c.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase) && c.ControlFolder.Equals(controlFolder, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {   // update
                    var folder = string.IsNullOrEmpty(controlFolder) ? localFolder : controlFolder;
                    ZalvaniaManager.MainWindow.AddTabWindowMessage("Updating existing certificate information for " + Utility.CombinePath(folder, fileName) + "." +
                        Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Attention);
                    existing.FileDate = fileDate;
                    existing.LocalFolder = localFolder;
                    existing.Subject = subject;
                    existing.PkiFingerprint = pkiFingerprint;
                    existing.Issuer = issuer;
                    existing.SerialNumber = serialNumber;
                    existing.ValidityPeriod = validityPeriod;
                    existing.Validity = validity;
                    existing.DigitalSignature = digitalSignature;
                    existing.SignatureAlgorithm = signatureAlgorithm;
                    existing.Description = description;
                }
                else
                    _certificates.Add(new CertificateRow(fileName, fileDate, controlFolder, localFolder, subject, pkiFingerprint, issuer,
                        serialNumber, validityPeriod, validity, digitalSignature, signatureAlgorithm, description));
                ScheduleGridRefresh();
                return true;
            }
            catch (Exception e)
            {
                ZalvaniaManager.MainWindow.AddTabWindowMessage("Failed to add certificate to the dialog: " + e.Message +
                    Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Error);
                return false;
            }
        }
        static string GetSignatureOidString(Chilkat.Cert cert)
        {
            var xmlString = cert.ExportCertXml();
            var xml = new Chilkat.Xml();
            xml.LoadXml(xmlString);
            var sigAlgXml = xml.GetChild(1);
            return sigAlgXml.GetChildContent("oid");
        }
        /// <summary>
        /// Reads the file as text and returns the value of the first line that starts with
        /// "Signature Algorithm" once trimmed. For example, "  Signature Algorithm:
        /// sha256WithRSAEncryption" gives "sha256WithRSAEncryption". A file without such a line,
        /// such as a bare Base64 PEM, gives "&lt;unknown&gt;".
        /// </summary>
        static string GetSignatureAlgorithmFromCertFile(string filePath)
        {
            var lines = File.ReadAllLines(filePath);
            foreach (var line in lines)
            {
                if (line.Trim().StartsWith("Signature Algorithm", StringComparison.OrdinalIgnoreCase))
                    return line.Replace("Signature Algorithm", "").Trim(':',' ').Trim();
            }
            return "<unknown>";
        }
        /// <summary>
        /// Only the two listed phrases are shortened, matched without case. Any other text is
        /// returned whole.
        /// </summary>
        static string MassageChilkatErrorText(string lastErrorText)
        {   // chilkat error text contains info that's irrelevant to an end user, thus, make it easier to read
            if (lastErrorText.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                return "Access is denied";
            else if (lastErrorText.Contains("Socket connection closed", StringComparison.OrdinalIgnoreCase))
                return "Socket connection closed";
            else
                return lastErrorText;
        }
        static bool IsPemFile(FileInfo fileInfo) => fileInfo.Extension.Equals(".pem", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Only .crt counts here, while CertificateRow also treats .cer and .der as certificates.
        /// Such files fall through every branch of AddCertificateFile and add no row.
        /// </summary>
        static bool IsCertFile(FileInfo fileInfo) => fileInfo.Extension.Equals(".crt", StringComparison.OrdinalIgnoreCase);
        static bool IsKeyFile(FileInfo fileInfo) => fileInfo.Extension.Equals(".key", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Dispatches on extension. PEM and .crt files are parsed into a row or an unrecognized
        /// row, and .key files become a public-key row or a masked private-key row. Any other
        /// extension adds nothing. A parse exception is logged and adds no row.
        /// </summary>
        public void AddCertificateFile(FileInfo fileInfo, string controlFolder, string localFolder)
        {
            string description;
            if (IsPemFile(fileInfo))
            {
                try
                {
                    var certPem = new Chilkat.Pem();
                    // An empty password is passed, so an encrypted PEM that needs one takes the
                    // unrecognized path.
                    if (certPem.LoadPemFile(fileInfo.FullName, ""))
                    {   // note that there can be multiple certs within a PEM file
                        if (certPem.NumCerts > 0)
                        {
                            var subject = "";
                            var pkifp = "";
                            var issuer = "";
                            var serialNumber = "";
                            var validityPeriod = "";
                            var validity = ValidityState.VALID;
                            var digitalSignature = "";
                            var signatureAlgorithm = "";
                            // Wording examples: one certificate gives "PEM file containing one
                            // certificate", and three give "PEM file containing 3 certificates".
                            var numCerts = $"{certPem.NumCerts}";
                            var plural = "s";
                            if (certPem.NumCerts == 1)
                            {
                                numCerts = "one";
                                plural = "";
                            }
                            else if (certPem.NumCerts == 0)
                                numCerts = "no";
                            description = $"{PEM_FILE} containing {numCerts} certificate{plural}";
                            // Each column collects one line per certificate, joined with newlines,
                            // so the grid cell lists the certificates in file order.
                            for (int i = 0; i < certPem.NumCerts; i++)
                            {
                                var cert = certPem.GetCert(i);
                                // DateTime.Parse uses the current culture. A string it rejects
                                // throws, which the catch below logs, and no row is added.
                                var start = DateTime.Parse(cert!.ValidFromStr!);
                                var end = DateTime.Parse(cert.ValidToStr!);
                                var valPer = start.ToString(DateFormatString) + " to " + end.ToString(DateFormatString);
                                var valid = ValidityState.VALID;
                                // Expiry is tested before prematurity, against local time. For
                                // example, a certificate valid from 2020/01/01 to 2021/01/01 read
                                // later gets "2020/01/01 to 2021/01/01 **EXPIRED**".
                                if (end < DateTime.Now)
                                {
                                    valid = ValidityState.EXPIRED;
                                    valPer += " **EXPIRED**";
                                }
                                else if (start > DateTime.Now)
                                {
                                    valid = ValidityState.PREMATURE;
                                    valPer += " **PREMATURE**";
                                }
                                // This re-reads the whole file on each pass, so every certificate
                                // in the PEM gets the algorithm from the file's first matching
                                // line.
                                var altSigAlg = GetSignatureAlgorithmFromCertFile(fileInfo.FullName);
                                var digSig = "";
                                var sigData = new Chilkat.BinData();
                                // The signature is shown as Base64 when Chilkat can provide it,
                                // and is left empty otherwise.
                                if (cert.GetSignature(sigData))
                                    digSig = Convert.ToBase64String(sigData.GetBinary());
                                // SHA-256 over the certificate's SubjectPublicKeyInfo, in Base64.
                                var pfp = cert.GetSpkiFingerprint("sha256", "base64");
                                var prefix = i == 0 ? "" : Environment.NewLine;
                                subject += prefix + cert.SubjectCN;
                                pkifp += prefix + pfp;
                                issuer += prefix + cert.IssuerCN;
                                serialNumber += prefix + cert.SerialNumber;
                                validityPeriod += prefix + valPer;
                                // The first certificate sets the state, and any later disagreement
                                // turns it to MIXED, which then sticks. For example, VALID, VALID,
                                // EXPIRED gives MIXED, while EXPIRED, EXPIRED gives EXPIRED.
                                if (i == 0)
                                    validity = valid;
                                else if (validity != valid)
                                    validity = ValidityState.MIXED;
                                digitalSignature += prefix + digSig;
                                signatureAlgorithm += prefix + altSigAlg;
                            }
                            // The file date is the local last-write time, formatted with
                            // DateTimeFormatString.
                            AddCertificate(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), controlFolder, localFolder,
                                subject, pkifp, issuer, serialNumber, validityPeriod, validity, digitalSignature, signatureAlgorithm,
                                description);
                        }
                        else    // well, that came out of the blue...
                            AddUnrecognizedFile(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), controlFolder, localFolder);
                    }
                    else    // well, that came out of the blue...
                        AddUnrecognizedFile(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), controlFolder, localFolder);
                }
                catch (Exception e)
                {
                    // Returning here leaves the grid unchanged for this file.
                    ZalvaniaManager.MainWindow.AddTabWindowMessage($"Failed to add certificate from file {fileInfo.FullName}: {e.Message}" +
                        Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Error);
                    return;
                }
            }
            else if (IsCertFile(fileInfo))
            {
                try
                {
                    // Single-certificate file; the same date, validity, signature and fingerprint
                    // steps apply as in the PEM loop.
                    var cert = new Chilkat.Cert();
                    if (cert.LoadFromFile(fileInfo.FullName))
                    {
                        description = CERTIFICATE_FILE;
                        var start = DateTime.Parse(cert.ValidFromStr!);
                        var end = DateTime.Parse(cert.ValidToStr!);
                        var valPer = start.ToString(DateFormatString) + " to " + end.ToString(DateFormatString);
                        var validity = ValidityState.VALID;
                        if (end < DateTime.Now)
                        {
                            validity = ValidityState.EXPIRED;
                            valPer += " **EXPIRED**";
                        }
                        else if (start > DateTime.Now)
                        {
                            validity = ValidityState.PREMATURE;
                            valPer += " **PREMATURE**";
                        }
                        var altSigAlg = GetSignatureAlgorithmFromCertFile(fileInfo.FullName);
                        var digSig = "";
                        var sigData = new Chilkat.BinData();
                        if (cert.GetSignature(sigData))
                            digSig = Convert.ToBase64String(sigData.GetBinary());
                        var pfp = cert.GetSpkiFingerprint("sha256", "base64");
                        AddCertificate(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), controlFolder, localFolder,
                            cert.SubjectCN!, pfp, cert.IssuerCN!, cert.SerialNumber!, valPer, validity, digSig, altSigAlg, description);
                    }
                    else    // well, that came out of the blue...
                        AddUnrecognizedFile(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), controlFolder, localFolder);
                }
                catch (Exception e)
                {
                    // As in the PEM branch, a failure is only logged and no row is added.
                    ZalvaniaManager.MainWindow.AddTabWindowMessage($"Failed to add certificate from file {fileInfo.FullName}: {e.Message}" +
                        Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Error);
                }
            }
            else if (IsKeyFile(fileInfo))
            {
                // The key type is decided by the control folder name alone. A local key file,
                // whose control folder is empty, therefore goes to the private path, which files
                // it under the owner private key folder.
                if (controlFolder.Contains("Public", StringComparison.OrdinalIgnoreCase))
                {
                    description = PUBLIC_KEY;
                    var pk = new Chilkat.PublicKey();
                    // The load result is not checked. When loading fails, the description simply
                    // stays "Public key" because the properties are empty or zero.
                    pk.LoadFromFile(fileInfo.FullName);
                    if (!string.IsNullOrEmpty(pk.KeyType))
                        description += Environment.NewLine + "Type: " + pk.KeyType;
                    if (!string.IsNullOrEmpty(pk.Version))
                        description += Environment.NewLine + "Version: " + pk.Version;
                    if (pk.KeySize > 0)
                        description += $"{Environment.NewLine}Size: {pk.KeySize}";
                    // Public-key rows leave the certificate columns empty and are marked VALID.
                    AddCertificate(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), controlFolder, localFolder,
                        "", "", "", "", "", ValidityState.VALID, "", "", description);
                }
                else
                    AddPrivateControlCertificateFile(fileInfo.Name, fileInfo.LastWriteTime.ToString(DateTimeFormatString), localFolder);
            }
        }
        void AddFileToGrid(string filePath, string controlFolder, string localFolder) =>
            AddCertificateFile(new FileInfo(filePath), controlFolder, localFolder);
        /// <summary>
        /// The file is parsed from localFilePath, while controlFolder records where it lives on the
        /// control. The work runs on the UI thread because it changes the bound collection.
        /// </summary>
        public void AddControlCertificateFile(string localFilePath, string controlFolder) =>
            ZalvaniaManager.MainWindow.DoInvoke(() => AddFileToGrid(localFilePath, controlFolder, Utility.GetDirectoryName(localFilePath) ?? ""));
        /// <summary>
        /// Adds a fully masked row marked UNKNOWN under the owner private key folder, whatever
        /// folder the caller had in mind. It does nothing when there is no control or that folder
        /// is empty.
        /// </summary>
        public void AddPrivateControlCertificateFile(string fileName, string fileDate, string localFolder = NOT_APPLICABLE)
        {
            if (_controlInterface != null && !string.IsNullOrEmpty(_controlInterface.OwnerPrivateKeyFolder))
            {
                AddCertificate(fileName, fileDate, _controlInterface!.OwnerPrivateKeyFolder!, localFolder, PRIVATE, PRIVATE, PRIVATE, 
                    PRIVATE, PRIVATE, ValidityState.UNKNOWN, PRIVATE, PRIVATE, PRIVATE_KEY);
            }
        }
        /// <summary>
        /// Adds a masked row described as "Unable to read file". It uses the same guard on the
        /// owner private key folder even though the row is filed under controlFolder. A missing
        /// date is shown masked.
        /// </summary>
        public void AddFailedReadControlCertificateFile(string fileName, DateTime? fileDateTime, string controlFolder)
        {
            if (_controlInterface != null && !string.IsNullOrEmpty(_controlInterface.OwnerPrivateKeyFolder))
            {
                var file = !fileDateTime.HasValue ? PRIVATE : fileDateTime.Value.ToString(DateTimeFormatString);
                AddCertificate(fileName, file, controlFolder, NOT_APPLICABLE, PRIVATE, PRIVATE, PRIVATE, 
                    PRIVATE, PRIVATE, ValidityState.UNKNOWN, PRIVATE, PRIVATE, FAILED_TO_READ_FILE);
            }
        }
        /// <summary>
        /// Each local file's directory becomes its LocalFolder; controlFolder is the same for all
        /// of them.
        /// </summary>
        public void AddLocalCertificateFiles(List<FileInfo> files, string controlFolder) =>
            files.ForEach(f => AddFileToGrid(f.FullName, controlFolder, Utility.GetDirectoryName(f.FullName) ?? ""));
        /// <summary>
        /// Colours each row as it loads. Expired and premature rows get Sienna in dark mode or
        /// PaleGoldenrod otherwise, and other rows alternate by index. MIXED rows are not
        /// highlighted.
        /// </summary>
        void OnLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            var cr = e.Row.DataContext as CertificateRow;
            if (cr != null)
            {
                if (cr.Validity == ValidityState.EXPIRED || cr.Validity == ValidityState.PREMATURE)
                    e.Row.Background = ZalvaniaManager.MainWindow.Dark ? Brushes.Sienna : Brushes.PaleGoldenrod;
                else
                    e.Row.Background = ZalvaniaManager.MainWindow.IsOddNumber(e.Row.Index) ? ZalvaniaManager.MainWindow.AltRowBrush :
                        ZalvaniaManager.MainWindow.BackgroundBrush;
                cr.EstablishTooltip(e.Row);
            }
        }
        /// <summary>
        /// Clearing and reassigning ItemsSource forces the grid to rebuild its rows. This shows
        /// changes to row properties and reruns OnLoadingRow for colours and tooltips.
        /// </summary>
        void RefreshGrid()
        {
            CertificateGrid.ItemsSource = null;
            CertificateGrid.ItemsSource = _certificates;
        }
        public void OnRefreshGrid(object sender, RoutedEventArgs e) => RefreshGrid();
        public void OnKeyPressed(object? sender, KeyEventArgs e)
        {
            // Shortcuts fire only without modifier keys, but every key press resets the session
            // activity time below.
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.F1:
                        OnHelp(sender!, e);
                        break;
                    case Key.F5:
                        OnRefreshGrid(sender!, e);
                        break;
                    case Key.Delete:
                        // Delete acts only when the grid itself has focus, so deleting text in
                        // another control does not remove a file.
                        if (CertificateGrid.IsFocused)
                            RemoveSelectedFile(sender, e);
                        break;
                    default:
                        break;
                }
            }
            _controlInterface?.ResetLastSessionActiveTime();
        }
        static string SELECT_CERTIFICATE_FILES_PROMPT => "Select files for upload to the control";
        /// <summary>
        /// Returns true only when the current account level is already 15 or higher. Otherwise, if
        /// the user agrees and enters a name and password, it records the operation and selected
        /// row and starts AMServiceLogin. It still returns false, and the action is repeated later
        /// by PerformPendingAdministratorCommands. Cancelling clears the operand but leaves the
        /// recorded operation untouched.
        /// </summary>
        async Task<bool> CheckForAdministrator(string task, PendingOperation operation)
        {
            if (_controlInterface != null)
            {
                if (_controlInterface.AccountLevel >= 15)
                    return true;
                else if (await ZalvaniaManager.MessageBox.Show(this, "The " + task.ToLower() + " operation requires Administrator credentials...", task,
                    ZalvaniaManager.MessageBox.MessageBoxButtons.OkCancel, ZalvaniaManager.MessageBox.MessageBoxIcons.Account) ==
                        ZalvaniaManager.MessageBox.MessageBoxResult.Ok)
                {
                    var accountName = "Administrator";
                    var password = "";
                    var description = "";
                    var loginDialog = new LoginDialog(accountName, password, description);
                    var loginResult = await LoginDialog.Show(this, loginDialog, "Enter credentials for " + _controlInterface.ControlName, true);
                    if (loginResult == ZalvaniaManager.MessageBox.MessageBoxResult.Ok && !string.IsNullOrEmpty(loginDialog.AccountName) &&
                        !string.IsNullOrEmpty(loginDialog.Password))
                    {
                        // record pending command
                        _pendingAdministratorOperation = operation;
                        // Captured now because the selection can be gone by the time the login
                        // completes and the removal is replayed.
                        _pendingAdministratorOperand = CertificateGrid?.SelectedItem as CertificateRow;
                        _controlInterface.CertificateOperationAfterLoginRequested = true;
                        _controlInterface.AMServiceLogin(loginDialog.AccountName, loginDialog.Password);
                    }
                    else
                        _pendingAdministratorOperand = null;
                }
            }
            return false;
        }
        /// <summary>
        /// Starts an upload. On immediate failure it sets the waiting flag just so that
        /// FinishedFileUpload reports the error at once, and that call clears the flag again. On
        /// success the flag stays set until NotifyFinishedFileUpload arrives. Returns true only
        /// when the upload started.
        /// </summary>
        bool UploadFileToFolder(string filePath, string destinationFolder)
        {
            if (_controlInterface != null)
            {
                var errorMessage = "";
                if (!_controlInterface.UploadCertificate(filePath, destinationFolder, ref errorMessage))
                {
                    _waitingForFileUploadResult = true;
                    _uploadSourceFolder = Utility.GetDirectoryName(filePath) ?? "";
                    FinishedFileUpload(false, Path.GetFileName(filePath), destinationFolder, errorMessage);
                }
                else
                {
                    _waitingForFileUploadResult = true;
                    _uploadSourceFolder = Utility.GetDirectoryName(filePath) ?? "";
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Ignored unless an upload is pending. On success it shows a message and adds the row by
        /// re-parsing the local source file under the destination folder, rather than reading the
        /// file back from the control.
        /// </summary>
        void FinishedFileUpload(bool success, string fileName, string destinationFolder, string errorMessage)
        {
            if (_waitingForFileUploadResult)
            {
                // The path is rebuilt from the folder stored at upload time plus the reported
                // name.
                var filePath = Utility.CombinePath(_uploadSourceFolder, fileName);
                var task = $"file \"{filePath}\" to \"{destinationFolder}\" on the control";
                if (success)
                {
                    var successMessage = "Successfully uploaded " + task;
                    ZalvaniaManager.MainWindow.ShowMessage(successMessage, "Upload certificate file", this, ZalvaniaManager.MessageBox.MessageBoxIcons.Info);
                    ZalvaniaManager.MainWindow.DoInvoke(() =>
                    {   // mimic successful upload (include certificate information) without downloading the file from the control to the PC
                        AddFileToGrid(filePath, destinationFolder, Utility.GetDirectoryName(filePath) ?? "");
                    });
                }
                else
                {
                    var failedMessage = "Failed to upload " + task + (string.IsNullOrEmpty(errorMessage) ? "." : ": " + errorMessage);
                    ZalvaniaManager.MainWindow.ShowMessage(failedMessage, "Upload certificate file", this, ZalvaniaManager.MessageBox.MessageBoxIcons.Error);
                }
                // Cleared after either outcome, so a repeated callback for the same upload is
                // ignored.
                _waitingForFileUploadResult = false;
            }
        }
        /// <summary>
        /// Static entry point for completion reports. Does nothing when no dialog is open.
        /// </summary>
        public static void NotifyFinishedFileUpload(bool success, string filePath, string destinationFolder, string errorMessage)
        {
            Instance?.FinishedFileUpload(success, filePath, destinationFolder, errorMessage);
        }
        /// <summary>
        /// .pem and .crt files go to the owner certificates folder. For .key files the text
        /// decides: "BEGIN PUBLIC KEY" or any other "PUBLIC" (e.g. "BEGIN RSA PUBLIC KEY") goes to
        /// the public folder, and everything else, including unreadable files, goes to the private
        /// folder. Other extensions, or no control, give "".
        /// </summary>
        string ControlFolderForFile(FileInfo fileInfo)
        {
            if (_controlInterface != null)
            {
                if (IsPemFile(fileInfo) || IsCertFile(fileInfo))
                    return _controlInterface.OwnerCertificatesFolder!;
                else if (IsKeyFile(fileInfo))
                {
                    try
                    {
                        var key = File.ReadAllText(fileInfo.FullName);
                        if (key.Contains("BEGIN PUBLIC KEY", StringComparison.OrdinalIgnoreCase))
                            return _controlInterface.OwnerPublicKeyFolder!;
                        else if (key.Contains("BEGIN PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
                            return _controlInterface.OwnerPrivateKeyFolder!;
                        else if (key.Contains("PUBLIC", StringComparison.OrdinalIgnoreCase))
                            return _controlInterface.OwnerPublicKeyFolder!;
                        // other private key variants: "RSA PRIVATE KEY", "DSA PRIVATE KEY", "EC PRIVATE KEY", "ENCRYPTED PRIVATE KEY"
                    }
                    catch { }
                    return _controlInterface.OwnerPrivateKeyFolder!;
                }
            }
            return "";
        }
        /// <summary>
        /// Asks a Yes/No question with the message followed by "Upload anyway?". Only Yes gives
        /// true.
        /// </summary>
        async Task<bool> UploadAnyway(string message, string title)
        {
            var result = await ZalvaniaManager.MessageBox.Show(this, $"{message}.{Environment.NewLine}{Environment.NewLine}Upload anyway?", title,
                ZalvaniaManager.MessageBox.MessageBoxButtons.YesNo, ZalvaniaManager.MessageBox.MessageBoxIcons.Question);
            return result == ZalvaniaManager.MessageBox.MessageBoxResult.Yes;
        }
        /// <summary>
        /// Checks files in order, but returns at the first file that needs a decision. That answer
        /// then decides the whole selection and later files go unchecked. A key file containing
        /// "BEGIN PRIVATE KEY" also returns true at once without checking later files. Returns true
        /// only if nothing stopped the loop earlier.
        /// </summary>
        async Task<bool> VerifyFiles(List<FileInfo> selectedFiles)
        {
            foreach (var file in selectedFiles)
            {
                var readFailure = "Read failure";
                try
                {
                     if (IsPemFile(file))
                     {
                        var pem = new Chilkat.Pem();
                        if (!pem.LoadPemFile(file.FullName, ""))
                            return await UploadAnyway($"Unable to open the selected PEM file \"{file.Name}\"({MassageChilkatErrorText(pem.LastErrorText!)})", readFailure);
                        else if (pem.NumCerts < 1)
                            return await UploadAnyway($"The selected PEM file \"{file.Name}\" does not appear to contain any valid certificates", readFailure);
                     }
                     else if (IsCertFile(file))
                     {
                        var cert = new Chilkat.Cert();
                        if (!cert.LoadFromFile(file.FullName))
                            return await UploadAnyway($"Unable to read the selected certificate file \"{file.Name}\" ({MassageChilkatErrorText(cert.LastErrorText!)})", readFailure);
                     }
                     else if (IsKeyFile(file))
                     {
                        // Public keys are test-loaded with Chilkat. Private keys are accepted
                        // without parsing. Any other key text needs confirmation.
                        var text = File.ReadAllText(file.FullName);
                        if (text.Contains("BEGIN PUBLIC KEY", StringComparison.OrdinalIgnoreCase))
                        {
                            var pk = new Chilkat.PublicKey();
                            if (!pk.LoadFromFile(file.FullName))
                                return await UploadAnyway($"Unable to read the selected public key file \"{file.Name}\" ({MassageChilkatErrorText(pk.LastErrorText!)})", readFailure);
                        }
                        else if (text.Contains("BEGIN PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
                            return true;
                        else
                            return await UploadAnyway($"Unable to read the selected key file \"{file.Name}\"", readFailure);
                     }
                     else
                        return await UploadAnyway($"The selected file \"{file.Name}\" is not a recognized certificate/key file.", "Unrecognized file type");
                }
                catch (Exception ex)
                {
                    // Any exception, such as a file that cannot be read, turns into the same
                    // upload-anyway question.
                    return await UploadAnyway($"Unable to read the selected file \"{file.Name}\" ({ex.Message})", readFailure);
                }
            }
            return true;
        }
        /// <summary>
        /// Upload flow: administrator check, then pick one file, verify it, choose the control
        /// folder from its type, confirm overwriting and upload. When the check defers to a login,
        /// this method returns early and is called again by PerformPendingAdministratorCommands
        /// after the login.
        /// </summary>
        public async void UploadFile(object sender, RoutedEventArgs e)
        {
            var selectedFiles = new List<FileInfo>();
            var controlFolder = "";
            var prompt = "Upload certificate/key file to control";
            if (!await CheckForAdministrator(prompt, PendingOperation.UPLOAD_FILE))
                return;
            prompt = SELECT_CERTIFICATE_FILES_PROMPT;
            var allowMultiple = false;
            await ZalvaniaManager.MainWindow.SelectFiles(selectedFiles, this, prompt, ZalvaniaManager.MainWindow.CertificateFiles, "", "", allowMultiple);
            if (selectedFiles.Any() && _controlInterface != null)
            {
                if (!await VerifyFiles(selectedFiles))
                    return;
                // The target folder comes from the first file and is used for every selected file.
                controlFolder = ControlFolderForFile(selectedFiles.First());
                var filesToOverwrite = new List<FileInfo>();
                foreach (var file in selectedFiles)
                {
                    // Overwrite detection uses the rows already in the grid, matched by name and
                    // folder without case, not a fresh listing from the control.
                    if (_certificates.Any(c => c.FileName.Equals(file.Name, StringComparison.OrdinalIgnoreCase) && c.ControlFolder.Equals(controlFolder, StringComparison.OrdinalIgnoreCase)))
                        filesToOverwrite.Add(file);    // because we'll simply overwrite the existing cert
                }
                if (filesToOverwrite.Any())
                {
                    var prefix = "Some of the selected files already exist";
                    var target = "files";
                    if (filesToOverwrite.Count == 1)
                    {
                        prefix = $"\"{filesToOverwrite.First().Name}\" already exists";
                        target = "file";
                    }
                    var response = await ZalvaniaManager.MessageBox.Show(this, $"{prefix} in \"{controlFolder}\".{Environment.NewLine}{Environment.NewLine}"+
                        $"Overwrite {target}?", "Upload " + target, ZalvaniaManager.MessageBox.MessageBoxButtons.OkCancel, ZalvaniaManager.MessageBox.MessageBoxIcons.Question);
                    if (response != ZalvaniaManager.MessageBox.MessageBoxResult.Ok)
                        return;
                }
                // An empty folder, which happens for an unrecognized extension the user chose to
                // upload anyway, ends the flow with nothing uploaded.
                if (!string.IsNullOrEmpty(controlFolder))
                {
                    foreach (var selectedFile in selectedFiles.Select(f => f.FullName))
                        UploadFileToFolder(selectedFile, controlFolder);
                }
            }
        }
        /// <summary>
        /// Removes the selected row. SAT files are refused. Local rows are only dropped from the
        /// grid. Control files need the administrator check and a confirmation, then removal on the
        /// control.
        /// </summary>
        public async void RemoveSelectedFile(object? sender, RoutedEventArgs e)
        {
            // After a login replay the rebuilt grid may have no selection, so the row captured
            // before the login is reselected.
            if (CertificateGrid.SelectedItem == null)
                CertificateGrid.SelectedItem = _pendingAdministratorOperand;
            var selectedFile = CertificateGrid.SelectedItem;
            var cr = selectedFile as CertificateRow;
            if (cr != null)
            {
                if (cr.IsControlSatFile)
                    await ZalvaniaManager.MessageBox.Show(this, $"SAT certificate files (\"{cr.FileName}\") may only be deleted by Obtanix.",
                        "Remove certificate", ZalvaniaManager.MessageBox.MessageBoxButtons.Ok, ZalvaniaManager.MessageBox.MessageBoxIcons.Forbidden);
                else if (cr.IsLocalFile)    // just remove it from the grid...
                {
                    _certificates.Remove(cr);
                    RefreshGrid();
                }
                else
                {
                    var task = "Remove certificate/key file";
                    if (await CheckForAdministrator(task, PendingOperation.REMOVE_FILE))
                    {
                        // While PerformPendingAdministratorCommands replays a removal, the pending
                        // operation is still REMOVE_FILE at this point and the confirmation is
                        // skipped. This holds because CheckForAdministrator completes without
                        // awaiting at level 15, and the reset to NONE happens only after this call
                        // returns to the replay method.
                        var ok = _pendingAdministratorOperation != PendingOperation.NONE ? ZalvaniaManager.MessageBox.MessageBoxResult.Yes :
                            await ZalvaniaManager.MessageBox.Show(this, $"Are you sure you want to delete the certificate/key file \"{cr.FileName}\" from the control ({cr.ControlFolder})?",
                                task, ZalvaniaManager.MessageBox.MessageBoxButtons.YesNo, ZalvaniaManager.MessageBox.MessageBoxIcons.Question);
                        if (ok == ZalvaniaManager.MessageBox.MessageBoxResult.Yes && _controlInterface != null)
                        {
                            _controlInterface.SetWaitCursor(true);
                            _controlInterface.RemoveCertificate(cr.ControlFolder, cr.FileName);
                            _certificates.Remove(cr);
                            RefreshGrid();
                            _controlInterface.SetWaitCursor(false);
                            // Rebinding clears the selection, so both removal controls are
                            // disabled to match.
                            RemoveFileButton.IsEnabled = RemoveFileMenuItem.IsEnabled = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Called with the new account level after a login. Below 15, or with no dialog open,
        /// nothing happens and the pending operation stays recorded. Otherwise the operation is
        /// dispatched and then reset to NONE. The async handlers have run up to their first real
        /// await by then.
        /// </summary>
        public static void PerformPendingAdministratorCommands(int accountLevel)
        {
            if (Instance != null && accountLevel >= 15)
            {
                // The handlers do not read the event arguments, so an empty instance is enough.
                var dummyEventArgs = new RoutedEventArgs { };
                switch (Instance._pendingAdministratorOperation)
                {
                    case PendingOperation.UPLOAD_FILE:
                        Instance.UploadFile(Instance.UploadFileButton, dummyEventArgs);
                        break;
                    case PendingOperation.REMOVE_FILE:
                        Instance.RemoveSelectedFile(Instance.RemoveFileButton, dummyEventArgs); 
                        break;
                }
                Instance._pendingAdministratorOperation = PendingOperation.NONE;
            }
        }
        public void OnHelp(object sender, RoutedEventArgs e) => ZalvaniaManager.MainWindow.GlobalShowHelp(41);
        /// <summary>
        /// Clears Instance before closing so that late static callbacks find no dialog.
        /// </summary>
        public void OnClose(object sender, RoutedEventArgs e)
        {
            ZalvaniaManager.MainWindow.DoneWithFileTransferComponents();
            Instance = null;
            Close();
        }
        /// <summary>
        /// Runs on every close path, including the window's own close button, so the timer is
        /// always stopped and disposed. Errors from that are swallowed so that closing is not
        /// blocked.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            try
            {
                _updateCertificateList?.Stop();
                _updateCertificateList?.Dispose();
            }
            catch { }
            Instance = null;
            base.OnClosing(e);
        }
        /// <summary>
        /// Lets other code close the open dialog. Does nothing when there is none.
        /// </summary>
        public static void CloseInstance()
        {
            Instance?.Close();
        }
    }
}
