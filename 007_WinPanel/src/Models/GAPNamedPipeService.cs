/*
 * Lets another local process drive this instance over a named pipe whose name includes this
 * process ID, served on a background thread. StartServer stores the session and starts Run. Run
 * loops forever: it creates a single-instance pipe, waits for a client, answers requests until
 * that client is gone, then disposes the pipe and makes a new one. Each request is a BinaryReader
 * string "Request:<name>" followed by that request's own string arguments, and any reply is
 * written with BinaryWriter. Actions that touch the UI go through the Avalonia dispatcher with
 * Invoke, which blocks the pipe thread until they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using WinPanel.ViewModels;

namespace WinPanel.Models
{
	public static class GAPNamedPipeService
	{
		private static Session? _session;
		const string RequestHeader = "Request:";


		/// <summary>
		/// Each call starts one more server thread and replaces the stored session.
		/// </summary>
		public static void StartServer( Session session )
		{
			_session = session;
			var thread = new System.Threading.Thread(Run);
			thread.Name = "NamedPipeService Run";
			thread.IsBackground = true;
			thread.Start();
		}

		private enum Request
		{
			ServerRevision,
			Show,
			IsConnectedToIP,
			ConnectToIP,
			AddItemToPanel,
			AddItemToTrend,
			ReceiveTunables,
			SendTunables
		}

		private static Request? ReadRequest(BinaryReader reader)
		{
			string? rqstHeader = reader.ReadString();
			if (rqstHeader == null)
				return null;

			if( !rqstHeader.StartsWith( RequestHeader ) ) {
				Trace.WriteLine( "PipeServer received invalid request '" + rqstHeader + "'" ); 
				return null;
			}

			// The text after the prefix is matched to a Request member name, so "Request:Show"
			// gives Show. An unmatched text gives null, and no case in Run handles null.
			if( !Enum.TryParse(typeof(Request), rqstHeader.Substring(RequestHeader.Length, rqstHeader.Length - RequestHeader.Length), out object rqst) )
			{
				Trace.WriteLine("PipeServer received unrecognized request '" + rqstHeader + "'");
				return null;
			}
			Trace.WriteLine($"PipeServer received request '{rqstHeader}' (#{rqst})");
			return (Request)rqst;
		}


		private static void Run()
		{
			// this is an infinite loop that waits for multiple clients to connect
			while( true ) {
				// A client must know this process ID to build the name. Only one client at a time
				// is served, and only by the same user.
				string pipeName = $"WinPanel::{System.Environment.ProcessId}";
				var serverStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
				serverStream.WaitForConnection();
				BinaryReader reader = new BinaryReader(serverStream);
				BinaryWriter writer = new BinaryWriter(serverStream);
				// Requests are read in sequence; any exception is swallowed and the loop checks the
				// connection again. A client that closes its end ends the loop (a Unix domain socket
				// stays "connected" after the client has gone).
				while (serverStream.IsConnected) {
					try  {
						Request? rqst = ReadRequest(reader);
						switch( rqst )
						{
							case Request.ServerRevision:
								writer.Write("1");
								break;

							case Request.Show:
								Avalonia.Threading.Dispatcher.UIThread.Invoke(() => WinPanel.Views.Window_.ShowWindow(WinPanel.Views.MainWindow.Instance));
								break;

							// If there is no session, return leaves Run, which ends the server
							// thread. The reply is the bool as text, "True" or "False".
							case Request.IsConnectedToIP:
								if (_session == null)
									return;
								string ipAddress = reader.ReadString();

								bool fIsConnectedToIP = _session.IsConnected && ipAddress == _session.IPAddress;
								writer.Write($"{fIsConnectedToIP}");
								break;

							// All four arguments are read before the session check, so the stream
							// stays aligned even when the request is dropped. A connection to the
							// same IP is left alone, and any other connection is closed first. No
							// reply is sent.
							case Request.ConnectToIP:
								ipAddress = reader.ReadString();
								string userName = reader.ReadString();
								string? password = reader.ReadString();
								string serverName = reader.ReadString();
								if (_session == null)
									break;
								// check if there is an existing session
								if (_session.IsConnected)
								{
									if (ipAddress == _session.IPAddress)
										break;
									_session.Disconnect();
								}
								_session.Connect(ipAddress, new Session.Credentials.NonExpiring(userName, password, false), serverName);
								break;

							// Only itemName is used. It is added to the panel selected in the UI,
							// if there is one, and no reply is sent.
							case Request.AddItemToPanel:
								string serverItem = reader.ReadString();
								string itemName = reader.ReadString();
								string friendlyName = reader.ReadString();
								string rqstPanelName = reader.ReadString();
								if (_session == null)
									break;
								Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
									MainWindowViewModel.Instance.SelectedPanelViewModel?.AddParameters(
										_session, new List<string>() { itemName }));
								break;

							// Reads its four arguments, so the next request header starts at the
							// right place, and does nothing else.
							case Request.AddItemToTrend:
								string rqstTrendName = reader.ReadString();
								string itemIntroduction = reader.ReadString();
								string rqstLegend = reader.ReadString();
								string rqstRed = reader.ReadString();
								break;

							// The file name is read to keep the stream aligned, and the command
							// runs without it.
							case Request.ReceiveTunables:
								string rqstTunablesFileName = reader.ReadString();
								Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
									MainWindowViewModel.Instance.RetrieveTunablesCommand.Execute().Subscribe());
								break;

							case Request.SendTunables:
								string sndTunablesFileName = reader.ReadString();
								Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
									MainWindowViewModel.Instance.SendTunablesCommand.Execute().Subscribe());
								break;
						}
					} catch (EndOfStreamException) { break; } catch {}
				}
				// The next loop pass creates a new pipe with the same name for the next client.
				serverStream?.Dispose();
			}
		}
	}
}
