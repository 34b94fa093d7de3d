// Stand-in for Chilkat.SFtp, SFtpDir and SFtpFile (the Chilkat library cannot be had here), with
// only the members this repository calls, handing the work on to SSH.NET's SftpClient.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Chilkat
{
	public class SFtp
	{
		/// <summary>Progress callback: percent done so far; setting abort stops the transfer.</summary>
		public delegate void PercentDone(int pctDone, out bool abort);

		private readonly SshLink _link = new SshLink();
		private SftpClient _client;
		private PercentDone _percentDone;
		private readonly Dictionary<string, List<ISftpFile>> _handles = new Dictionary<string, List<ISftpFile>>();
		private int _nextHandle = 1;
		private int _idleTimeoutMs;

		public string LastErrorText { get => _link.LastErrorText; private set => _link.LastErrorText = value; }

		/// <summary>Milliseconds an SFTP request may wait for its answer; 0 means no limit.</summary>
		public int IdleTimeoutMs
		{
			get => _idleTimeoutMs;
			set
			{
				_idleTimeoutMs = value;
				if (_client != null)
					_client.OperationTimeout = OperationTimeout;
			}
		}

		/// <summary>Uploads and downloads give the copy the source's last-modified time.</summary>
		public bool PreserveDate { get; set; }

		public bool IsConnected => _client != null ? _client.IsConnected : _link.Reached;

		/// <summary>The code's placeholder unlock strings are taken as they are: this stand-in has no key.</summary>
		public bool UnlockComponent(string unlockCode) => true;

		public bool Connect(string domainName, int port)
		{
			Disconnect();
			return _link.Connect(domainName, port);
		}

		public bool AuthenticatePw(string login, string password)
		{
			CloseClient();
			var client = new SftpClient(_link.PasswordInfo(login, password));
			if (!_link.Login(client, login))
			{
				client.Dispose();
				return false;
			}
			client.OperationTimeout = OperationTimeout;
			_client = client;
			return true;
		}

		/// <summary>Password plus public-key login; the callers' SshKey never holds a key, so this fails with the reason.</summary>
		public bool AuthenticatePwPk(string username, string password, SshKey privateKey)
		{
			CloseClient();
			LastErrorText = SshKey.NoKey;
			return false;
		}

		/// <summary>SSH.NET starts the SFTP subsystem at login; this checks that it answers.</summary>
		public bool InitializeSftp() => Try(() => _client.WorkingDirectory.Length >= 0);

		public void Disconnect()
		{
			_handles.Clear();
			CloseClient();
			_link.Drop();
		}

		public void setPercentDoneCb(PercentDone cb) => _percentDone = cb;

		/// <summary>Reads the directory; the handle names the listing for ReadDir.</summary>
		public string OpenDir(string path)
		{
			List<ISftpFile> entries = null;
			if (!Try(() => (entries = _client.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..").ToList()) != null))
				return null;
			string handle = (_nextHandle++).ToString(CultureInfo.InvariantCulture);
			_handles[handle] = entries;
			return handle;
		}

		public SFtpDir ReadDir(string handle)
		{
			if (handle != null && _handles.TryGetValue(handle, out var entries))
				return new SFtpDir(entries);
			LastErrorText = $"No open directory handle \"{handle}\".";
			return null;
		}

		public bool CloseHandle(string handle)
		{
			if (handle != null && _handles.Remove(handle))
				return true;
			LastErrorText = $"No open handle \"{handle}\".";
			return false;
		}

		public bool UploadFileByName(string remoteFilePath, string localFilePath) => Try(() =>
		{
			using (var local = new ProgressStream(File.OpenRead(localFilePath), new FileInfo(localFilePath).Length, _percentDone))
				_client.UploadFile(local, remoteFilePath, true);
			if (PreserveDate)
				_client.SetLastWriteTimeUtc(remoteFilePath, File.GetLastWriteTimeUtc(localFilePath));
			return true;
		});

		/// <summary>Downloads to localFilePath; a failed or aborted download leaves no partial file.</summary>
		public bool DownloadFileByName(string remoteFilePath, string localFilePath)
		{
			bool created = false;
			bool ok = Try(() =>
			{
				var attributes = _client.GetAttributes(remoteFilePath);
				using (var local = new ProgressStream(File.Create(localFilePath), attributes.Size, _percentDone))
				{
					created = true;
					_client.DownloadFile(remoteFilePath, local);
				}
				if (PreserveDate)
					File.SetLastWriteTimeUtc(localFilePath, attributes.LastWriteTimeUtc);
				return true;
			});
			if (!ok && created)
				File.Delete(localFilePath);
			return ok;
		}

		public bool RemoveFile(string filePath) => Try(() => { _client.DeleteFile(filePath); return true; });

		public bool RemoveDir(string path) => Try(() => { _client.DeleteDirectory(path); return true; });

		public bool CreateDir(string path) => Try(() => { _client.CreateDirectory(path); return true; });

		public bool RenameFileOrDir(string oldPath, string newPath) => Try(() => { _client.RenameFile(oldPath, newPath); return true; });

		/// <summary>-1 error, 0 absent, 1 regular file, 2 directory, 3 symbolic link, 4 anything else.</summary>
		public int FileExists(string remotePath, bool followLinks)
		{
			if (!Try(() => _client != null))
				return -1;
			try
			{
				if (!_client.Exists(remotePath))
					return 0;
				var attributes = Stat(remotePath, followLinks);
				return attributes.IsRegularFile ? 1 : attributes.IsDirectory ? 2 : attributes.IsSymbolicLink ? 3 : 4;
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return -1;
			}
		}

		public CkDateTime GetFileLastModifiedDt(string pathOrHandle, bool bFollowLinks, bool bIsHandle)
		{
			CkDateTime result = null;
			Try(() => (result = new CkDateTime(Stat(pathOrHandle, bFollowLinks).LastWriteTimeUtc)) != null);
			return result;
		}

		/// <summary>Last-modified time as RFC 822 text in GMT, e.g. "Tue, 02 Jan 2024 10:00:00 GMT".</summary>
		public string GetFileLastModifiedStr(string pathOrHandle, bool bFollowLinks, bool bIsHandle) =>
			GetFileLastModifiedDt(pathOrHandle, bFollowLinks, bIsHandle)?.Utc.ToString("r", CultureInfo.InvariantCulture);

		public CkDateTime GetFileLastAccessDt(string pathOrHandle, bool bFollowLinks, bool bIsHandle)
		{
			CkDateTime result = null;
			Try(() => (result = new CkDateTime(Stat(pathOrHandle, bFollowLinks).LastAccessTimeUtc)) != null);
			return result;
		}

		public bool SetLastModifiedDt(string pathOrHandle, bool bIsHandle, CkDateTime dateTime) =>
			Try(() => { _client.SetLastWriteTimeUtc(pathOrHandle, dateTime.Utc); return true; });

		private TimeSpan OperationTimeout => _idleTimeoutMs > 0 ? TimeSpan.FromMilliseconds(_idleTimeoutMs) : System.Threading.Timeout.InfiniteTimeSpan;

		private SftpFileAttributes Stat(string path, bool followLinks)
		{
			var attributes = _client.GetAttributes(path);
			// GetAttributes does not follow a link; Get resolves the path first.
			return followLinks && attributes.IsSymbolicLink ? _client.Get(path).Attributes : attributes;
		}

		private bool Try(Func<bool> action)
		{
			if (_client == null || !_client.IsConnected)
			{
				LastErrorText = "Not connected and authenticated on an SFTP server.";
				return false;
			}
			LastErrorText = "";
			try
			{
				return action();
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return false;
			}
		}

		private void CloseClient()
		{
			if (_client == null)
				return;
			try
			{
				if (_client.IsConnected)
					_client.Disconnect();
			}
			catch (Exception) { }
			_client.Dispose();
			_client = null;
		}
	}

	/// <summary>A directory listing read by SFtp.ReadDir.</summary>
	public class SFtpDir
	{
		private readonly List<ISftpFile> _entries;

		internal SFtpDir(List<ISftpFile> entries) => _entries = entries;

		public int NumFilesAndDirs => _entries.Count;

		/// <summary>The entry at index, or null past the end.</summary>
		public SFtpFile GetFileObject(int index) => index >= 0 && index < _entries.Count ? new SFtpFile(_entries[index]) : null;
	}

	/// <summary>One entry of an SFtpDir.</summary>
	public class SFtpFile
	{
		private readonly ISftpFile _file;

		internal SFtpFile(ISftpFile file) => _file = file;

		public string Filename => _file.Name;
		public bool IsDirectory => _file.IsDirectory;
		public bool IsSymLink => _file.IsSymbolicLink;
		public long Size64 => _file.Length;
		public int Size32 => (int)Math.Min(int.MaxValue, _file.Length);

		/// <summary>RFC 822 text in GMT, e.g. "Tue, 02 Jan 2024 10:00:00 GMT".</summary>
		public string LastModifiedTimeStr => _file.LastWriteTimeUtc.ToString("r", CultureInfo.InvariantCulture);

		public CkDateTime GetLastModifiedDt() => new CkDateTime(_file.LastWriteTimeUtc);
	}
}
