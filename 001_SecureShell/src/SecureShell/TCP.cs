/*
 * Carries a conversation over a plain, non-SSL Chilkat socket connected straight to the service
 * port, ignoring the NAT port, account, password and parent window. There is no authentication
 * step, so DoAuthenticateCredentials always succeeds. The connect wait, close wait and read idle
 * limit all use MAXWAIT_MS (10 seconds).
 */
using System;
using Chilkat;

namespace SecureShell
{
	public class TCP : EthernetType
	{
		Socket _socket;
		const bool isSSL = false;

		const int MAXWAIT_MS = 10000;

		const string NOT_COMMUNICATING = "Socket not connected";

		protected override bool DoConnect (string IPAddress, int NATPort, string Account, string Password, int iVxServicePort, 
										   ref string message, CS_CONNECT_TYPE connectType, object parentWindow)
		{
			_socket = new () 
            {
			    MaxReadIdleMs = MAXWAIT_MS 
            };
			
			return _socket.Connect (IPAddress, iVxServicePort, isSSL, MAXWAIT_MS);
		}

		protected override bool DoAuthenticateCredentials (string account, string password, ref string message)
		{
			return true;
		}

		protected override void DoDisconnect ()
		{
			if (_socket != null)
			{
				// Allows up to MAXWAIT_MS for the close, then disposes and clears the socket so
				// IsCommunicating reports false.
				_socket.Close (MAXWAIT_MS);
				_socket.Dispose ();
				_socket = null;
			}
		}

		protected override bool IsCommunicating ()
		{
			return _socket != null && _socket.IsConnected;
		}

		protected override bool IsDataAvailable ()
		{
			return IsCommunicating () && _socket?.NumBytesAvailable > 0;
		}

		protected override bool DoSend (byte[] data, ref string message)
		{
			try 
			{ 
				if (IsCommunicating() && _socket != null)
                { 
                    return _socket.SendBytes (data); 
				} 

				message = $"SendBytes failed: {NOT_COMMUNICATING}";
			} 
            catch (Exception e) 
            { 
				message = $"SendBytes failed: {e.Message}";
			}

			return false;
		}
 
		protected override int DoReceive (out byte[] bytes, ref string message)
		{
			try 
			{ 
				if (IsCommunicating() && _socket != null)
                { 
                    bytes = _socket.ReceiveBytes ();
				    return bytes.Length;
				}
				
				// Not connected: report NOT_COMMUNICATING with null bytes and a count of 0.
				message = $"ReceiveBytes failed: {NOT_COMMUNICATING}";
			} 
            catch (Exception e) 
			{ 
                message = $"ReceiveBytes failed: {e.Message}";
			}
			bytes = null;
			return 0;
		}
	}
}
