/*
 * Keeps process-wide static state for a file collection layer: ping settings, a cache of named
 * browse folders with their free-space figures, and a registry of open conversations with remote
 * hosts. EthernetType is the entry point for conversations: Connect picks an SSH or TCP transport,
 * lets it connect, and stores it under a tick-based long key. Callers then pass that key to
 * AuthenticateCredentials, Send, DataAvailable, Receive, EnsureConnected and Disconnect, and a key
 * of 0 means no conversation was registered. BrowseFolderInformation is filled through
 * CacheBrowseFolder and read back by name or index, copying strings into caller-supplied unmanaged
 * buffers through Utility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SecureShell
{
	/// <summary>
	/// Static settings for ICMP pings; Timeout is the only member that can change.
	/// </summary>
	public static class PingProperties
	{
		/// <summary>
		/// Fixed text sent as the ping payload through BUFFER.
		/// </summary>
		const string DATA = "Obtanix AppManager control ping";

		public const int DEFAULT_TIMEOUT = 2500;
		public const int MINIMUM_TIMEOUT = 500;
		public const int MAXIMUM_TIMEOUT = 30000;

		/// <summary>
		/// Time-to-live of 64 hops with the do-not-fragment flag set.
		/// </summary>
		public static readonly PingOptions OPTIONS = new (64, true);

		public static int Timeout
		{
			get
			{ return _timeout; }
			// Stores the value unchanged.
			set
			{ _timeout = value; }
		}
		
		public static byte [] BUFFER
		{ 
			get 
			{
				// Encodes a new array on every read, so a caller that modifies the returned bytes
				// does not affect later pings.
				return Encoding.ASCII.GetBytes (DATA); 
			}
		}

		/// <summary>
		/// Starts at DEFAULT_TIMEOUT (2500) until Timeout is set.
		/// </summary>
		static int _timeout = DEFAULT_TIMEOUT;
	}

	public static class BrowseFolderInformation
    {
        /// <summary>
        /// Both dictionaries are keyed by folder name and are added to and cleared together, so a
        /// name present in one is present in the other.
        /// </summary>
        static readonly Dictionary<string, string> _browseFolders = new ();
        static readonly Dictionary<string, int> _browseBytes = new ();
        /// <summary>
        /// Set by the first successful CacheBrowseFolder and cleared only by CloseConnection.
        /// </summary>
        static bool _initialized = false;

        public static int NumBrowseFolders
        {
            get
            { return _browseFolders.Count; }
        }

        public static bool Initialized
        {
            get
            { return _initialized; }
        }

        /// <summary>
        /// Forgets every cached folder and its byte count and marks the cache uninitialized.
        /// </summary>
        public static void CloseConnection()
        {
            _browseFolders.Clear();
            _browseBytes.Clear();
            _initialized = false;
        }

        /// <summary>
        /// Adds a folder only when its name is new; a duplicate name returns false and keeps the
        /// first path and byte count, and any exception also yields false.
        /// </summary>
        public static bool CacheBrowseFolder(string name, string path, int availableBytes)
        {
            try
            {
                if (!_browseFolders.ContainsKey(name))
                {
                    _browseFolders.Add(name, path);
                    _browseBytes.Add(name, availableBytes);
                    _initialized = true;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Copies the name at position index, in dictionary key enumeration order, into the
        /// unmanaged buffer. An index at or above the count returns false; a negative index makes
        /// ElementAt throw, which is caught and also returns false.
        /// </summary>
        public static bool BrowseName(int index, IntPtr pResult)
        {
            try
            {
                if (index < NumBrowseFolders)
                {
                    Utility.CopyStringToUnmanagedAscii (pResult, _browseFolders.Keys.ElementAt(index));
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        public static bool IsBrowseFolderName(string name)
        {
            return _browseFolders.ContainsKey (name);
        }

        /// <summary>
        /// The path must equal a browse folder or lie beneath it, and may not contain parent-directory segments.
        /// </summary>
        public static bool WithinBrowsePath(string path)
        {
            // Example: folder "/data/logs/" trims to root "/data/logs"; "/data/logs" and
            // "/data/logs/a.txt" pass, "/data/logsX" fails because a separator must follow the
            // root, and "/data/logs/../etc" fails on its ".." segment.
            foreach (string browsePath in _browseFolders.Values)
            {
                string root = browsePath.TrimEnd('/', '\\');
                if ((path == root || path.StartsWith (root + "/") || path.StartsWith (root + "\\"))
                    && !path.Split('/', '\\').Contains(".."))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the cached path for name into the unmanaged buffer; an unknown name or a failed
        /// copy returns false.
        /// </summary>
        public static bool Path (string name, IntPtr pResult)
        {
            try
            {
                if (_browseFolders.ContainsKey(name))
                {
					Utility.CopyStringToUnmanagedAscii (pResult, _browseFolders[name]);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the byte count cached with the folder, or 0 for an unknown name.
        /// </summary>
        public static int AvailableBytes(string name)
        {
            if (_browseBytes.ContainsKey(name))
            {
                return _browseBytes[name];
            }

            return 0;
        }
	}

	/// <summary>
	/// Base of each transport; instances are created only inside Connect and reached afterwards
	/// through their registry key.
	/// </summary>
	public abstract class EthernetType
	{
		protected const int VxServicePort = 667;
		public const string MissingKey = "Conversation not found";

		/// <summary>
		/// Live conversations keyed by the value returned from Connect.
		/// </summary>
		protected static readonly Dictionary<long, EthernetType> _conversations	= new ();
		/// <summary>
		/// Used as the lock object for registry access in RegisterConversation, Disconnect and
		/// Send.
		/// </summary>
		protected static readonly Mutex _conversationsMutex						= new ();

		protected int _channel;
		protected int _NATPort;

		protected string _IPAddress;
		protected string _Account;
		protected string _Password;

		/// <summary>
		/// Connection parameters saved by DoConnect so that Reconnect can replay them.
		/// </summary>
		protected int _iVxServicePort;
		protected object _parentWindow;

		protected CS_CONNECT_TYPE _connectType;

		static long _previousKey = 0;

		protected static long PREVIOUS_KEY
		{
			get
			{ return _previousKey; }
			set
			{ _previousKey = value; }
		}

		protected static long NewKey
		{ 
			get
			{
				// Uses the current tick count, bumped by one when it equals the previous key, so
				// two reads in the same tick differ; previous 1000 and now 1000 yields 1001.
				long key = DateTime.Now.Ticks;
				if (key == PREVIOUS_KEY) key++;

				PREVIOUS_KEY = key;
				return key;
			}
		}

        abstract protected bool DoConnect(string IPAddress, int NATPort, string Account, string Password, int VxServicePort, 
											ref string message, CS_CONNECT_TYPE connectType, object parentWindow);
		abstract protected bool DoAuthenticateCredentials (string Account, string Password, ref string message);
        abstract protected void DoDisconnect();
        abstract protected bool IsCommunicating();
        abstract protected bool IsDataAvailable();
        abstract protected bool DoSend(byte[] data, ref string message);
		abstract protected int DoReceive (out byte[] bytes, ref string message);

		static long RegisterConversation(EthernetType conversation)
		{
			try 
			{
				lock (_conversationsMutex)
				{
					// Starts from the current ticks and steps up until the key is free, so a
					// second conversation registered in the same tick gets the next value.
					long key = DateTime.Now.Ticks;
					while (_conversations.ContainsKey(key)) key++;

					_conversations.Add (key, conversation);
					return key;
				}
			} 
			catch
			{ }

			// 0 signals failure, the same value Connect returns when the transport fails.
			return 0;
		}

        public static long Connect (string IPAddress, int NATPort, string Account, string Password, ref string message, 
				                    CS_CONNECT_TYPE connectType, object parentWindow)
		{
			// TCP_FTP selects plain TCP; every other connect type uses SSH.
			EthernetType conversation = connectType switch
			{
				CS_CONNECT_TYPE.TCP_FTP => new TCP(),
				_ => new SSH(),
			};

			// The conversation is registered only after DoConnect succeeds; otherwise it is
			// dropped and 0 is returned.
			if (conversation.DoConnect (IPAddress, NATPort, Account, Password, VxServicePort, ref message, 
				                        connectType, parentWindow))
			{ return RegisterConversation (conversation); }

			return 0;
		}

		public static bool AuthenticateCredentials (long key, string Account, string Password) 
		{
			if (_conversations.ContainsKey (key))
			{
				EthernetType conversation = _conversations[key];

				string message = string.Empty;
				// The transport's error text is discarded; only the result reaches the caller.
				return conversation.DoAuthenticateCredentials (Account, Password, ref message);
			}
			
			return false;
		}

		public static void Disconnect(long key)
		{
			EthernetType conversation;
			// Removal happens under the lock, and DoDisconnect runs after the lock is released so
			// closing the transport does not hold the registry.
			lock (_conversationsMutex)
			{
				if (!_conversations.TryGetValue(key, out conversation))
				{ return; }
				_conversations.Remove (key);
			}
			conversation.DoDisconnect();
		}

		public static bool Communicating (long key) 
		{
			return _conversations.ContainsKey(key) && _conversations[key].IsCommunicating();
		}

		public static bool DataAvailable(long key)
		{
			return _conversations.ContainsKey(key) && _conversations[key].IsDataAvailable();
		}

		public static bool Send (long key, byte[] data, ref string message)
		{
			EthernetType conversation;
			lock (_conversationsMutex)
			{
				_conversations.TryGetValue (key, out conversation);
			}
			// An unknown key yields false and leaves message unchanged.
			return conversation != null && conversation.DoSend (data, ref message);
		}

		/// <summary>
		/// Drops the current transport and connects again with the parameters saved by the last
		/// DoConnect; the error text is discarded.
		/// </summary>
		protected bool Reconnect ()
		{
			DoDisconnect ();

			string message = string.Empty;
			return DoConnect (_IPAddress, _NATPort, _Account, _Password, _iVxServicePort, ref message, _connectType, _parentWindow);
		}

		/// <summary>
		/// True if the conversation is already communicating, otherwise the result of one
		/// reconnection attempt; an unknown key returns false.
		/// </summary>
		public static bool EnsureConnected (long key) 
		{
			if (_conversations.ContainsKey(key))
			{
				EthernetType conversation = _conversations[key];

				if (conversation.IsCommunicating()) 
				{ return true; }

				// Attempt reconnection
				return conversation.Reconnect();
			}
			return false;
		}

        public static int Receive (long key, out byte[] bytes, ref string message)
		{
			if (_conversations.ContainsKey(key))
			{
				return _conversations[key].DoReceive (out bytes, ref message);
			}

			// Unknown key: report MissingKey with null bytes and a count of 0.
			message = MissingKey;
			bytes = null;
			return 0;
		}

    }
}
