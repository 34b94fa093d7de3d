/*
 * Runs a connection over SSH with the Chilkat Ssh class. It connects, logs in, and then opens a
 * direct TCP/IP channel to the service port on the server, and all data goes through that one
 * channel. The connect inputs are copied into the base class fields so that Reconnect can run them
 * again. Connect, disconnect, polling, send and receive all use _shell under _shellLock, so they
 * do not run at the same time for one instance.
 */
using System;
using Avalonia.Controls;
using Chilkat;

namespace SecureShell
{
	public class SSH : EthernetType
	{
		/// <summary>
		/// Null until DoConnect runs and set back to null by DoDisconnect. Every status check tests
		/// for null first.
		/// </summary>
		private Ssh _shell = null;
		public const int DirectSecureShellPort = 22;
		private readonly Object _shellLock = new object();

		/// <summary>
		/// A NAT port of 0 means a direct connection on port 22. Any other value, such as 2222, is
		/// used instead.
		/// </summary>
		private int SecureShellPort => (_NATPort == 0) ? DirectSecureShellPort : _NATPort;

		/// <summary>
		/// The host the server is asked to forward the channel to, so that the channel reaches the
		/// service port on the SSH server itself.
		/// </summary>
		public const string IPAddressForPortForwarding = "localhost";

		/// <summary>
		/// Works in order: unlock, connect, log in, open the channel. Any failure after the connect
		/// step disconnects, sets message and returns false.
		/// </summary>
		protected override bool DoConnect(string? IPAddress, int NATPort, string? Account, string? Password, int iVxServicePort,
								ref string message, CS_CONNECT_TYPE connectType, Window? parentWindow)
		{
			try
			{
				lock (_shellLock)
				{
					_shell = new Ssh(); // Instantiate a new object
				}

				SshKey? key = null;

				_NATPort = NATPort;

				// Saves the inputs for Reconnect. The account is stored before any lower-casing,
				// so each reconnect applies the case rule again.
				_IPAddress = IPAddress;
				_NATPort   = NATPort;
				_Account = Account;
				_Password = Password;
				_iVxServicePort = iVxServicePort;
				_connectType = connectType;
				_parentWindow = parentWindow;

				// Gets whether to use key-based login and which letter case the account needs for
				// this connect type.
				Utility.EstablishSettings(_connectType, out bool useDES, out REQUIRED_CASE PWCASE);

				if (PWCASE == REQUIRED_CASE.LOWER)
					Account = Account.ToLower();

				lock (_shellLock)
				{
					// The component must be unlocked before Connect. If that fails, Chilkat's
					// error text becomes the message.
					if (!_shell.UnlockComponent( "CHILKAT-UNLOCK-CODE-PLACEHOLDER" ))
					{
						message = _shell.LastErrorText;
						return false;
					}
				}

				// Connect to the SSH server:
				lock (_shellLock)
				{
					if (!_shell.Connect( IPAddress, SecureShellPort ))
					{
						message = "Unable to establish connection." + Environment.NewLine +
								  _shell.LastErrorText;
						return false;
					}
				}
				// Authenticate using login/password:
				lock (_shellLock)
				{
					if (useDES)
					{
						if (!_shell.AuthenticatePwPk( "sshuser", 
							                          key.Password,
							                          key))
						{
							message = _shell.LastErrorText;
							_shell.Disconnect();
							return false;
						}
					}
					else //PWCASE == REQUIRED_CASE.UPPER or REQUIRED_CASE.LOWER
					{
						{
							// If the case rule is unknown and the account as given is rejected, it
							// tries once more with the account in lower case, for example "Admin"
							// then "admin". It fails only if that also fails.
							if ( !_shell.AuthenticatePw(Account, Password) )
							{
								if ((PWCASE == REQUIRED_CASE.UNKNOWN) && (_shell.AuthenticatePw( Account.ToLower(), Password )))
									PWCASE = REQUIRED_CASE.LOWER;
								else
								{
									message = "Failed to authenticate credentials." + Environment.NewLine;
									_shell.Disconnect();
									return false;
								}
							}
						}
					}
				}
	
				// After authenticating, the SSH client must open a "channel".
				// All operations, such as command execution and SCP file transfer take place in a channel.
				// Unless the SSH server's configuration has been modified, multiple channels may be opened
				// simultaneously and perform different tasks concurrently.
				lock (_shellLock)
				{
					// Sets a 30-second idle timeout before the forwarded channel is opened.
					_shell.IdleTimeoutMs = 30000;
					_channel = _shell.OpenDirectTcpIpChannel( IPAddressForPortForwarding, iVxServicePort );
					// A negative channel number means the channel did not open.
					if (_channel < 0)
					{
						message = "Unable to open forwarded port."  +  Environment.NewLine;
						_shell.Disconnect();
						return false;
					}
				}

				return true;
			}
			finally
			{
			}
		}

		/// <summary>
		/// Logs in again on the existing connection, stores the new credentials for Reconnect, and
		/// opens a fresh channel to the fixed service port, replacing _channel. Unlike the other
		/// methods, it does not take _shellLock.
		/// </summary>
		protected override bool DoAuthenticateCredentials(string? account, string? password, ref string message)
		{
			if (_shell == null)
				return false;

			if (!_shell.IsConnected)
			{
				message = "The SSH connection is no longer valid.";
				return false;
			}

			_Account = account;
			_Password = password;

			// Authenticate using login/password:
			if (!_shell.AuthenticatePw( account, password ))
			{
				message = "Failed to authenticate credentials.";
				_shell.Disconnect();
				return false;
			}

			// After authenticating, the SSH client must open a "channel".
			// All operations, such as command execution and SCP file transfer take place in a channel.
			// Unless the SSH server's configuration has been modified, multiple channels may be opened
			// simultaneously and perform different tasks concurrently.
			_shell.IdleTimeoutMs = 30000;
			_channel = _shell.OpenDirectTcpIpChannel( IPAddressForPortForwarding, VxServicePort );
			if (_channel < 0)
			{
				message = "Unable to open forwarded port";
				_shell.Disconnect();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Disconnects and disposes only when the shell is still connected, but sets _shell to null
		/// in either case.
		/// </summary>
		protected override void DoDisconnect()
		{
			try
			{
				lock (_shellLock)
				{
					if (_shell != null)
					{
						if (_shell.IsConnected)
						{
							_shell.Disconnect();
							_shell.Dispose();
						}

						_shell = null;
					}
				}
			}
			finally
			{
			}
		}

		protected override bool IsCommunicating()
		{
			lock (_shellLock)
			{
				return _shell != null && _shell.IsConnected && _shell.ChannelIsOpen( _channel );
			}
		}

		protected override bool IsDataAvailable()
		{
			lock (_shellLock)
			{
				// Polls the channel for up to 10 ms. A positive count means data is waiting.
				return (_shell != null && _shell.IsConnected && _shell.ChannelIsOpen(_channel)) ? _shell.ChannelPoll( _channel, 10 ) > 0 : false;
			}
		}


		/// <summary>
		/// Returns false with a message when the channel is closed, when Chilkat reports a failure,
		/// or when an exception is thrown.
		/// </summary>
		protected override bool DoSend(byte[] data, ref string message)
		{
			lock (_shellLock)
			{
				try
				{
					if (_shell != null && _shell.IsConnected && _shell.ChannelIsOpen(_channel))
					{
						if (_shell.ChannelSendData(_channel, data))
							return true;

						message = _shell.LastErrorText;
					}
					else
					{
						message = "Channel no longer communicating!";
						return false;
					}
				}
				catch (Exception ex)
				{
					message = ex.Message;
				}

				return false;
			}
		}

		/// <summary>
		/// Returns the length of the data received. A null result gives 0 and Chilkat's error text.
		/// A closed channel gives null bytes and 0 and leaves message unchanged.
		/// </summary>
		protected override int DoReceive(out byte[] bytes, ref string message)
		{
			lock (_shellLock)
			{
				try
				{
					if (_shell != null && _shell.IsConnected && _shell.ChannelIsOpen(_channel))
					{
						if ((bytes = _shell.GetReceivedData( _channel )) is not null)
							return bytes.Length;

						message = _shell.LastErrorText;
						return 0;
					}
				}
				catch (Exception ex)
				{
					message = ex.Message;
				}

				bytes = null;
				return 0;
			}
		}
	}
}
