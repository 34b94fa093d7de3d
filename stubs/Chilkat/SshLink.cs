// Stand-in for the Chilkat .NET library (not to be had here): the SSH connection steps shared by
// Ssh and SFtp. Chilkat connects first and logs in later; SSH.NET logs in while connecting, so
// Connect opens the transport once to read the host key, and each login connects again with the
// credentials and refuses a server whose host key is not the one seen at Connect.
using System;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Chilkat
{
	internal sealed class SshLink
	{
		public string Host { get; private set; }
		public int Port { get; private set; }
		public string HostKeyFingerprint { get; private set; } = "";
		public bool Reached { get; private set; }
		public string LastErrorText { get; set; } = "";
		public int ConnectTimeoutMs { get; set; } = 30000;

		/// <summary>Opens the transport to read the host key; the login is done later.</summary>
		public bool Connect(string host, int port)
		{
			Host = host;
			Port = port;
			Reached = false;
			HostKeyFingerprint = "";
			LastErrorText = "";
			var info = MakeInfo(Environment.UserName, new NoneAuthenticationMethod(Environment.UserName));
			using var client = new SshClient(info);
			client.HostKeyReceived += (s, e) => HostKeyFingerprint = Fingerprint(e);
			try
			{
				client.Connect();
				client.Disconnect();
			}
			catch (SshAuthenticationException)
			{
				// The server answered and showed its host key: the login comes later.
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to connect to {host}:{port}: {ex.Message}";
				return false;
			}
			Reached = HostKeyFingerprint.Length > 0;
			if (!Reached)
				LastErrorText = $"No host key received from {host}:{port}";
			return Reached;
		}

		/// <summary>Connects the given client (built by <see cref="MakeInfo"/>) and checks the host key.</summary>
		public bool Login(BaseClient client, string user)
		{
			if (!Reached)
			{
				LastErrorText = "Not connected to an SSH server; call Connect first.";
				return false;
			}
			bool changed = false;
			client.HostKeyReceived += (s, e) => changed = !(e.CanTrust = Fingerprint(e) == HostKeyFingerprint);
			try
			{
				client.Connect();
				LastErrorText = "";
				return true;
			}
			catch (SshAuthenticationException ex)
			{
				LastErrorText = $"Failed to authenticate user \"{user}\" on {Host}:{Port}: {ex.Message}";
			}
			catch (Exception ex) when (changed)
			{
				LastErrorText = $"The host key of {Host}:{Port} is not the one seen at Connect: {ex.Message}";
				Reached = false;
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to log in to {Host}:{Port}: {ex.Message}";
			}
			return false;
		}

		public ConnectionInfo MakeInfo(string user, params AuthenticationMethod[] methods)
		{
			var info = new ConnectionInfo(Host, Port, string.IsNullOrEmpty(user) ? "?" : user, methods);
			if (ConnectTimeoutMs > 0)
				info.Timeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs);
			return info;
		}

		public ConnectionInfo PasswordInfo(string user, string password) =>
			MakeInfo(user, new PasswordAuthenticationMethod(user ?? "", password ?? ""));

		public void Drop() => Reached = false;

		/// <summary>Key type, bit length and colon-separated MD5, the form Chilkat gives.</summary>
		private static string Fingerprint(HostKeyEventArgs e) => $"{e.HostKeyName} {e.KeyLength} {e.FingerPrintMD5}";
	}
}
