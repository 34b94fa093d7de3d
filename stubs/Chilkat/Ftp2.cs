// Stand-in for Chilkat.Ftp2 (the Chilkat library cannot be had here), with only the members this
// repository calls, handing the work on to FluentFTP's FtpClient. As the library does, each object
// runs its calls one at a time: a call made while another runs (a listing during an upload) waits
// for it, since one FTP control connection carries one command at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FluentFTP;

namespace Chilkat
{
	public class Ftp2
	{
		/// <summary>Progress callback: percent done so far; setting abort stops the transfer.</summary>
		public delegate void PercentDone(int pctDone, out bool abort);

		private FtpClient _client;
		private PercentDone _percentDone;
		private List<FtpListItem> _dirCache;
		private readonly object _oneCallAtATime = new object();

		public string Hostname { get; set; } = "";
		public string Username { get; set; } = "";
		public string Password { get; set; } = "";

		/// <summary>Milliseconds a read on the control or data connection may stay idle; 0 means no limit.</summary>
		public int IdleTimeoutMs { get; set; }

		public string LastErrorText { get; private set; } = "";

		public bool IsConnected => _client != null && _client.IsConnected;

		/// <summary>The code's placeholder unlock strings are taken as they are: this stand-in has no key.</summary>
		public bool UnlockComponent(string unlockCode) => true;

		public bool Connect()
		{
			lock (_oneCallAtATime)
				return DoConnect();
		}

		private bool DoConnect()
		{
			Disconnect();
			var client = new FtpClient(Hostname, Username, Password);
			int timeout = IdleTimeoutMs > 0 ? IdleTimeoutMs : -1;
			client.Config.ReadTimeout = timeout;
			client.Config.DataConnectionReadTimeout = timeout;
			try
			{
				client.Connect();
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to connect to FTP server {Hostname} as \"{Username}\": {Message(ex)}";
				client.Dispose();
				return false;
			}
			_client = client;
			LastErrorText = "";
			return true;
		}

		public bool Disconnect()
		{
			lock (_oneCallAtATime)
				return DoDisconnect();
		}

		private bool DoDisconnect()
		{
			_dirCache = null;
			if (_client == null)
				return true;
			try
			{
				if (_client.IsConnected)
					_client.Disconnect();
			}
			catch (Exception ex)
			{
				LastErrorText = Message(ex);
			}
			_client.Dispose();
			_client = null;
			return true;
		}

		public void setPercentDoneCb(PercentDone cb) => _percentDone = cb;

		public bool ChangeRemoteDir(string relativeDirPath) => Try(() =>
		{
			_client.SetWorkingDirectory(relativeDirPath);
			_dirCache = null;
			return true;
		});

		/// <summary>
		/// XML of the current remote directory's tree: each file is &lt;file sz="size" dt="yyyy-MM-dd HH:mm:ss"&gt;name&lt;/file&gt;,
		/// each subdirectory &lt;dir name="name"&gt; holding its own entries.
		/// </summary>
		public string DirTreeXml()
		{
			string xml = null;
			Try(() =>
			{
				var root = new XElement("root");
				AddTree(root, _client.GetWorkingDirectory());
				xml = root.ToString(SaveOptions.DisableFormatting);
				return true;
			});
			return xml;
		}

		public void ClearDirCache()
		{
			lock (_oneCallAtATime)
				_dirCache = null;
		}

		/// <summary>Number of files and directories in the current remote directory, or -1 on error.</summary>
		public int GetDirCount()
		{
			lock (_oneCallAtATime)
				return Listing() ? _dirCache.Count : -1;
		}

		public string GetFilename(int index)
		{
			lock (_oneCallAtATime)
				return Listing() && index >= 0 && index < _dirCache.Count ? _dirCache[index].Name : null;
		}

		/// <summary>Downloads to localFilePath; a failed or aborted download leaves no partial file.</summary>
		public bool GetFile(string remoteFilePath, string localFilePath)
		{
			bool created = false;
			bool ok = Try(() =>
			{
				long size = _client.GetFileSize(remoteFilePath, -1);
				using var local = new ProgressStream(File.Create(localFilePath), size, _percentDone);
				created = true;
				if (_client.DownloadStream(local, remoteFilePath))
					return true;
				LastErrorText = $"Failed to download \"{remoteFilePath}\".";
				return false;
			});
			if (!ok && created)
				File.Delete(localFilePath);
			return ok;
		}

		public bool PutFile(string localFilePath, string remoteFilePath) => Try(() =>
		{
			using var local = new ProgressStream(File.OpenRead(localFilePath), new FileInfo(localFilePath).Length, _percentDone);
			if (_client.UploadStream(local, remoteFilePath, FtpRemoteExists.Overwrite) == FtpStatus.Success)
				return Changed();
			LastErrorText = $"Failed to upload \"{localFilePath}\" to \"{remoteFilePath}\".";
			return false;
		});

		public bool DeleteRemoteFile(string filename) => Try(() => { _client.DeleteFile(filename); return Changed(); });

		public bool CreateRemoteDir(string dir) => Try(() => _client.CreateDirectory(dir) && Changed());

		public bool RemoveRemoteDir(string dir) => Try(() => { _client.DeleteDirectory(dir); return Changed(); });

		public bool RenameRemoteFile(string existingFilename, string newFilename) =>
			Try(() => { _client.Rename(existingFilename, newFilename); return Changed(); });

		/// <summary>Last-modified time of a remote file (MDTM, UTC), or null on error.</summary>
		public CkDateTime GetLastModDtByName(string filename)
		{
			CkDateTime result = null;
			Try(() =>
			{
				var time = _client.GetModifiedTime(filename);
				if (time == DateTime.MinValue)
				{
					LastErrorText = $"No modification time for \"{filename}\".";
					return false;
				}
				result = new CkDateTime(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time);
				return true;
			});
			return result;
		}

		/// <summary>Size of a remote file in bytes, or -1 on error.</summary>
		public int GetSizeByName(string filename)
		{
			long size = -1;
			if (!Try(() => (size = _client.GetFileSize(filename, -1)) >= 0))
				return -1;
			return (int)Math.Min(int.MaxValue, size);
		}

		private void AddTree(XElement parent, string path)
		{
			foreach (var item in _client.GetListing(path).Where(i => i.Name != "." && i.Name != ".."))
			{
				if (item.Type == FtpObjectType.Directory)
				{
					var dir = new XElement("dir", new XAttribute("name", item.Name));
					AddTree(dir, item.FullName);
					parent.Add(dir);
				}
				else if (item.Type == FtpObjectType.File)
					parent.Add(new XElement("file",
						new XAttribute("sz", item.Size.ToString(CultureInfo.InvariantCulture)),
						new XAttribute("dt", item.Modified.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
						item.Name));
			}
		}

		private bool Listing()
		{
			if (_dirCache != null)
				return true;
			return Try(() => (_dirCache = _client.GetListing(_client.GetWorkingDirectory())
				.Where(i => i.Name != "." && i.Name != "..").ToList()) != null);
		}

		private bool Changed()
		{
			_dirCache = null;
			return true;
		}

		private bool Try(Func<bool> action)
		{
			lock (_oneCallAtATime)
				return DoTry(action);
		}

		private bool DoTry(Func<bool> action)
		{
			if (_client == null || !_client.IsConnected)
			{
				LastErrorText = "Not connected to an FTP server.";
				return false;
			}
			LastErrorText = "";
			try
			{
				return action();
			}
			catch (Exception ex)
			{
				LastErrorText = Message(ex);
				return false;
			}
		}

		/// <summary>The message with that of the exception inside (FluentFTP wraps the server's reply).</summary>
		private static string Message(Exception ex) =>
			ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
	}
}
