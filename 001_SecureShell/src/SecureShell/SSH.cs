/*
 * Carries a conversation over SSH with Chilkat's Ssh class: it connects to the host on port 22 or
 * a NAT port, authenticates with the account and password, then opens a direct TCP/IP channel that
 * the server forwards to the service port on its own localhost. Sending and receiving go through
 * that channel number, and IsCommunicating requires both the session and the channel to be open.
 * DoConnect saves every argument in the base fields so Reconnect, called from DoSend when the
 * channel has dropped, can rebuild the session.
 */
using System;

using Chilkat;

namespace SecureShell
{
	public class SSH : EthernetType
	{
		Ssh _shell;

		public const int DirectSecureShellPort = 22;
		public const string IPAddressForPortForwarding = "localhost";

		int SecureShellPort
		{ 
			get
			{
				// A nonzero NAT port replaces the direct port: NATPort 2222 connects to 2222,
				// NATPort 0 connects to 22.
				return (_NATPort != 0) ? _NATPort : DirectSecureShellPort; 
			}
		}

        protected override bool DoConnect(string IPAddress, int NATPort, string Account, string Password, int iVxServicePort, 
											ref string message, CS_CONNECT_TYPE connectType, object parentWindow)
        {
			SshKey key = null;

			_shell = new ();
			_NATPort = NATPort;

			_IPAddress = IPAddress;
			_NATPort = NATPort;
 			_Account = Account;
			_Password = Password;
			_iVxServicePort = iVxServicePort;
			_connectType = connectType;
			_parentWindow = parentWindow;

			// Utility decides from the connect type whether key authentication is used and which
			// account-name case the host needs.
			Utility.EstablishSettings (_connectType, out bool useKey, out REQUIRED_CASE requiredCase);

			// The lowercased account is used for the password attempts, while the stored _Account
			// keeps the original case.
			if (requiredCase == REQUIRED_CASE.LOWER)
			{ Account = Account.ToLower(); }

			// Chilkat requires the component to be unlocked before Connect.
			if (! _shell.UnlockComponent (Utility.CHILKAT_AUTHORIZATION))
			{
				message = _shell.LastErrorText;
				return false;
			}
 
			// Connect
			if (! _shell.Connect (IPAddress, SecureShellPort))
			{
				message = "Unable to establish connection." + Environment.NewLine + _shell.LastErrorText;
				return false;
			}

			if (useKey)
			{
				// Authenticate using private key -- access not available by default!
				if (! _shell.AuthenticatePwPk ("keyuser", key.Password, key))
				{
					message = _shell.LastErrorText;
					_shell.Disconnect ();
					return false;
				}
			}
			else
			{
				if (! _shell.AuthenticatePw (Account, Password))
				{
					// if MIXED_CASE fails and lower case succeeds, change to LOWER
					if (requiredCase == REQUIRED_CASE.MIXED_CASE && _shell.AuthenticatePw (Account.ToLower(), Password))
					{ 
						requiredCase = REQUIRED_CASE.LOWER;
					}
					else
					{
						message = "Failed to authenticate credentials." + Environment.NewLine;
						_shell.Disconnect ();
						return false;
					}
				}
			}

			// Establish tunnel to port 667
			_shell.IdleTimeoutMs = 0;

			// A negative channel number means the channel could not be opened.
			_channel = _shell.OpenDirectTcpIpChannel (IPAddressForPortForwarding, iVxServicePort);
			if (_channel < 0)
			{
				message = "Unable to open forwarded port." + Environment.NewLine;
				_shell.Disconnect ();
				return false;
			}

			return true;
		}


		protected override bool DoAuthenticateCredentials (string account, string password, ref string message)
		{
			if (_shell == null)
			{ return false; }

			if (! _shell.IsConnected)
			{
				message = "The SSH connection is no longer valid.";
				return false;
			}

			_Account = account;
			_Password = password;

			// Re-authenticates on the open session and opens a fresh channel; on failure the whole
			// session is disconnected, so later calls see IsCommunicating as false.
			if (! _shell.AuthenticatePw (account, password))
			{
				message = "Failed to authenticate credentials.";
				_shell.Disconnect ();
				return false;
			}

			// Establish tunnel to port 667
			_shell.IdleTimeoutMs = 0;

			_channel = _shell.OpenDirectTcpIpChannel (IPAddressForPortForwarding, VxServicePort);
			if (_channel < 0)
			{
				message = "Unable to open forwarded port";
				_shell.Disconnect ();
				return false;
			}

			return true;
		}

		protected override void DoDisconnect()
		{
			if (_shell != null)
			{
				if (_shell.IsConnected)
				{
					_shell.Disconnect ();
					_shell.Dispose ();
				}
			}
			_shell = null;
		}
		
		protected override bool IsCommunicating()
		{
			// All three must hold: a session object, a live connection and an open channel.
			return (_shell != null && _shell.IsConnected && _shell.ChannelIsOpen (_channel));				
		}

		protected override bool IsDataAvailable ()
		{
			// Polls the channel for up to 10 ms; a positive result means data is waiting.
			return IsCommunicating () && _shell?.ChannelPoll (_channel, 10) > 0;				
		}

		protected override bool DoSend(byte[] data, ref string message)
		{
			try 
			{
				// A dropped channel triggers one Reconnect before the send.
				if (IsCommunicating() || Reconnect())
				{ 
					if (_shell != null)
					{
						if (_shell.ChannelSendData (_channel, data))
						{ 
							return true; 
						}

						message = _shell.LastErrorText;
					}
				}
                else
                {
			        message = "Channel no longer communicating!";
                }
			} 
            catch (Exception e)
			{ 
				message = e.Message;
			}
			return false;
		}

		protected override int DoReceive (out byte[] bytes, ref string message)
		{
			try 
			{
				if (IsCommunicating() && _shell != null)
                { 
                    // A null result means the read failed, and LastErrorText carries the reason.
                    if ((bytes = _shell.GetReceivedData (_channel)) == null)
                    {
                        message = _shell.LastErrorText;
                        return 0;
                    }

			        return bytes.Length;
			    }
			} 
			catch (Exception e) 
			{ 
				message = e.Message;
			}

			bytes = null;
			return 0;
		}
	}
}
