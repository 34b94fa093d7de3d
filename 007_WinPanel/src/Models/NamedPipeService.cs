/*
 * Runs a named-pipe server on a background thread that serves one client at a time and traces the
 * integer-tagged messages it reads. Each pass creates a fresh server stream, blocks until a client
 * connects, reads until it disconnects, then disposes the stream and waits again.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

using System.IO.Pipes;
using System;

namespace WinPanel.Models
{
	public class NamedPipeService
	{
		private static readonly string _pipeName = "WinPanel";

		private static Thread? _thread = null;

		private static NamedPipeServerStream? _server;

		public static void Start()
		{
			// As a background thread, it does not keep the process alive on exit.
			_thread = new Thread(Run)
			{
				Name = nameof(NamedPipeService) + " Run",
				IsBackground = true
			};
			_thread.Start();
		}

		public static void Stop()
		{
		}

		private static void Run()
		{
			while (_thread != null)
			{
				Trace.WriteLine("PipeServer Create New...");
				_server = new NamedPipeServerStream(_pipeName);

				Trace.WriteLine("PipeServer WaitForConnection...");
				_server.WaitForConnection();
				Trace.WriteLine("PipeServer Connected");
				var reader = new BinaryReader(_server);
				var writer = new BinaryWriter(_server);
				while (_server.IsConnected)
				{
					try
					{
						// Each message starts with an Int32 tag; tag 1 is followed by a
						// length-prefixed string in the BinaryWriter.Write(string) format.
						var count = reader.ReadInt32();
						switch (count)
						{
							case 1:
								{
									string text = reader.ReadString();
									Trace.WriteLine("PipeServer received item to add " + text);
									break;
								}

							default:
								Trace.WriteLine($"PipeServer received {count}");
								break;
						}
					}
					catch (Exception e)
					{
						// Read errors are only logged, and reading continues while the pipe still
						// reports a connection.
						Trace.WriteLine($"PipeServer Main Exception:\n{e}");
					}
				}
				Trace.WriteLine("PipeServer Dispose...");
				_server?.Dispose();
			}
		}
	}
}
