// Stand-in for PkiCache.Core (the host-key approval library cannot be had here), with only the
// members this repository calls. Approved SSH host-key fingerprints are kept per IP address in
// PkiCache/ApprovedFingerprints.xml under the folder given to PkiService (shared by BelroVia, the
// file collector and WinPanel); a fingerprint accepted without caching is held for this process
// only; a rejected one is never stored. Each decision is appended to PkiCache/PkiCache.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace PkiCache.Core
{
	/// <summary>The program asking for an approval, and a note it adds to the record.</summary>
	public class PkiParentProcessDetails
	{
		public string ProgramName { get; }
		public string AdditionalMessage { get; }

		public PkiParentProcessDetails(string programName, string additionalMessage = "")
		{
			ProgramName = programName ?? "";
			AdditionalMessage = additionalMessage ?? "";
		}
	}

	public class PkiService
	{
		private const string CacheFolderName = "PkiCache";
		private const string CacheFileName = "ApprovedFingerprints.xml";
		private const string LogFileName = "PkiCache.log";

		/// <summary>Fingerprints accepted without caching, per IP, for the life of the process.</summary>
		private static readonly Dictionary<string, string> _acceptedForProcess = new Dictionary<string, string>();

		/// <summary>Serialises writers of the cache file across processes.</summary>
		private static readonly Mutex _fileMutex = new Mutex(false, "PkiCache.Core.ApprovedFingerprints");

		private readonly string _folder;

		/// <param name="programDataFolder">Folder holding the cache; empty means the machine's common application data folder.</param>
		public PkiService(string programDataFolder)
		{
			string root = string.IsNullOrEmpty(programDataFolder)
				? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
				: programDataFolder;
			_folder = Path.Combine(root, CacheFolderName);
		}

		private string CachePath => Path.Combine(_folder, CacheFileName);

		/// <summary>True when this fingerprint is the one approved for ip, cached or for this process.</summary>
		public bool IsApprovedFingerprint(string fingerprint, string ip)
		{
			if (string.IsNullOrEmpty(fingerprint))
				return false;
			lock (_acceptedForProcess)
			{
				if (_acceptedForProcess.TryGetValue(ip ?? "", out var held) && held == fingerprint)
					return true;
			}
			return CachedFingerprint(Load(), ip) == fingerprint;
		}

		/// <summary>Text asking the user whether to trust the fingerprint, warning when ip had another one approved.</summary>
		public string GetFingerprintMessage(string fingerprint, string ip, string programName)
		{
			string cached = CachedFingerprint(Load(), ip);
			string message = $"{programName} is connecting to {ip}, whose SSH host key is not yet approved." + Environment.NewLine +
							 $"Host key fingerprint: {fingerprint}" + Environment.NewLine;
			if (cached != null)
				message += Environment.NewLine + $"WARNING: a different host key was approved for {ip} before ({cached}). " +
						   "The device may have been replaced, or someone may be intercepting the connection." + Environment.NewLine;
			return message + Environment.NewLine + "Accept this host key only if it matches the one the device shows.";
		}

		/// <summary>Records the user's answer: accept and cache stores it, accept only holds it for this process, reject keeps it out.</summary>
		public void ProcessFingerprint(string fingerprint, string ip, bool accept, bool cache, PkiParentProcessDetails details)
		{
			ip ??= "";
			lock (_acceptedForProcess)
			{
				if (accept && !cache && !string.IsNullOrEmpty(fingerprint))
					_acceptedForProcess[ip] = fingerprint;
				else if (_acceptedForProcess.TryGetValue(ip, out var held) && held == fingerprint)
					_acceptedForProcess.Remove(ip);
			}

			string decision = !accept ? "rejected" : cache ? "accepted and cached" : "accepted for this process";
			_fileMutex.WaitOne();
			try
			{
				Directory.CreateDirectory(_folder);
				if (accept && cache && !string.IsNullOrEmpty(fingerprint))
				{
					var doc = Load();
					doc.Root.Elements("Host").Where(h => (string)h.Attribute("ip") == ip).Remove();
					doc.Root.Add(new XElement("Host",
						new XAttribute("ip", ip),
						new XAttribute("fingerprint", fingerprint),
						new XAttribute("program", details?.ProgramName ?? ""),
						new XAttribute("approved", DateTime.UtcNow.ToString("u"))));
					string temp = CachePath + ".tmp";
					doc.Save(temp);
					File.Move(temp, CachePath, true);
				}
				File.AppendAllText(Path.Combine(_folder, LogFileName),
					$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {details?.ProgramName}: {ip} {fingerprint} {decision}" +
					(string.IsNullOrEmpty(details?.AdditionalMessage) ? "" : " - " + details.AdditionalMessage) + Environment.NewLine);
			}
			finally
			{
				_fileMutex.ReleaseMutex();
			}
		}

		private XDocument Load()
		{
			try
			{
				if (File.Exists(CachePath))
					return XDocument.Load(CachePath);
			}
			catch (Exception)
			{
				// An unreadable cache approves nothing; the next accept-and-cache rewrites it.
			}
			return new XDocument(new XElement("ApprovedFingerprints"));
		}

		private static string CachedFingerprint(XDocument doc, string ip) =>
			(string)doc.Root.Elements("Host").FirstOrDefault(h => (string)h.Attribute("ip") == (ip ?? ""))?.Attribute("fingerprint");
	}
}
