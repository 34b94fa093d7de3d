/*
 * Keeps a static table of open connections, each under a numeric key, and sends every static call
 * to the connection stored under that key. Connect builds an SSH connection for every connect type
 * except TCP_FTP, which gets a TCP one. The connection is added to the table only after its
 * DoConnect succeeds, and its key is returned. Later calls pass that key back. An unknown key
 * gives false or 0, and Receive also sets a message. Registering, Disconnect and Send lock the
 * shared mutex object, while the other lookups read the table without it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Chilkat;
using Avalonia.Controls;

namespace SecureShell
{
	public abstract class EthernetType
	{
		#region protected fields
		protected int _channel = 0;
		protected int _NATPort = 0;
		protected const int VxServicePort = 667;

		#endregion

		#region protected static fields
		/// <summary>
		/// Maps each issued key to its live connection. RegisterConversation is the only method
		/// that adds entries and Disconnect is the only one that removes them.
		/// </summary>
		static protected readonly Dictionary<long, EthernetType> _conversations = new Dictionary<long, EthernetType>();
		static protected readonly Mutex _conversationsMutex = new Mutex();

		#endregion
		
		#region public fields
		public const string MissingKey = "Conversation not found";

		#endregion

		#region protected methods
		protected EthernetType() { }
		protected static long PREVIOUS_KEY { get; set; } = 0;

		/// <summary>
		/// Returns the current tick count, adding one when it equals the last value it returned.
		/// For example, two reads in tick 500 give 500 and then 501. The check is made only against
		/// the immediately previous key.
		/// </summary>
		protected static long NewKey
		{
			get
			{
				long result = DateTime.Now.Ticks;
				if (result == PREVIOUS_KEY) result++;
				PREVIOUS_KEY = result;
				return result;
			}
		}
		protected String? _IPAddress;
		protected String? _Account;
		protected String? _Password;
		protected int _iVxServicePort;
		protected Window? _parentWindow;
		protected CS_CONNECT_TYPE _connectType;

		protected abstract bool DoConnect(string? IPAddress, int NATPort, string Account, string? Password, int VxServicePort,
		        ref string message, CS_CONNECT_TYPE connectType, Window? parentWindow );
		protected abstract bool DoAuthenticateCredentials(string? Account, string? Password, ref string message);
		protected abstract void DoDisconnect();
		protected abstract bool IsCommunicating();
		protected abstract bool IsDataAvailable();
		protected abstract bool DoSend(byte[] data, ref string message);
		protected abstract int DoReceive(out byte[] bytes, ref string message);

		/// <summary>
		/// Starts at the current tick count and counts upward past keys already in the table, so
		/// two registrations in the same tick get consecutive keys. It returns 0 when anything
		/// inside the try throws, which is the same value callers see for a failed connect.
		/// </summary>
		static private long RegisterConversation(EthernetType conversation)
		{
			long result = DateTime.Now.Ticks;
			try
			{
				lock (_conversationsMutex)
				{
					while (_conversations.ContainsKey(result))
						result++;
					_conversations.Add(result, conversation);
				}

				return result;
			}
			catch { }

			return 0;
		}

		#endregion

		#region public methods

		/// <summary>
		/// Returns the new key, or 0 if the connection fails, in which case the implementation
		/// fills message. The fixed service port 667 is always passed as the forwarding target.
		/// </summary>
		static public long Connect(string? IPAddress, int NATPort, string? Account, string? Password, ref string message,
		              CS_CONNECT_TYPE connectType, Window? parentWindow)
		{
			EthernetType conversation = (connectType != CS_CONNECT_TYPE.TCP_FTP) ? new SSH() : new TCP();
			if (conversation.DoConnect( IPAddress, NATPort, Account, Password, VxServicePort, ref message, connectType, parentWindow))
				return RegisterConversation(conversation);

			return 0;
		}


		/// <summary>
		/// Any error message from the implementation is thrown away here, so callers only see true
		/// or false.
		/// </summary>
		static public bool AuthenticateCredentials(long key, string? Account, string? Password)
		{
			String? message = String.Empty;
			return (_conversations.ContainsKey(key))
				? _conversations[key].DoAuthenticateCredentials(Account, Password, ref message)
				: false;
		}

		/// <summary>
		/// Closes the connection and removes its entry while holding the lock, so no other thread
		/// can use a key that is half removed. An unknown key is ignored.
		/// </summary>
		static public void Disconnect(long key)
		{
			lock (_conversationsMutex)
			{
				if (_conversations.TryGetValue(key, out EthernetType? conversation))
				{
					conversation.DoDisconnect();
					_conversations.Remove(key);
				}
			}
		}

		static public bool Communicating(long key)
			=> (_conversations.ContainsKey(key)) ? _conversations[key].IsCommunicating() : false;


		static public bool DataAvailable(long key)
			=> (_conversations.ContainsKey(key)) ? _conversations[key].IsDataAvailable() : false;

		/// <summary>
		/// Only the lookup is done under the lock. The send itself runs outside it, so a slow send
		/// does not block access to the table.
		/// </summary>
		static public bool Send(long key, byte[] data, ref string message)
		{
			EthernetType? conversation;
			lock (_conversationsMutex)
				_conversations.TryGetValue(key, out conversation);
			return conversation != null && conversation.DoSend(data, ref message);
		}

		/// <summary>
		/// Repeats DoConnect with the values that a subclass's DoConnect stored in the protected
		/// fields. Any connect error message is thrown away.
		/// </summary>
		protected bool Reconnect()
		{
			DoDisconnect();
			String message = String.Empty;
			return DoConnect( _IPAddress, _NATPort, _Account, _Password, _iVxServicePort, ref message, _connectType, _parentWindow );
		}

		/// <summary>
		/// Gives true for a connection that is already communicating. Otherwise it tries one
		/// Reconnect and returns that result.
		/// </summary>
		static public bool EnsureConnected(long key) => (_conversations.ContainsKey(key))
			? (_conversations[key].IsCommunicating())
				? true
				: _conversations[key].Reconnect()
			: false;

		/// <summary>
		/// Returns the number of bytes received. For an unknown key it sets message to MissingKey,
		/// sets bytes to null and returns 0.
		/// </summary>
		static public int Receive(long key, out byte[] bytes, ref string message)
		{
			if (_conversations.ContainsKey(key))
				return _conversations[key].DoReceive(out bytes, ref message);

			message = MissingKey;
			bytes = null;
			return 0;
		}

		#endregion
	}
}
