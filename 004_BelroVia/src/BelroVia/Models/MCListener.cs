using static ZalvaniaManager.MainWindow;
using System.Net.Sockets;
using System.Net;
using System;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace BelroVia.Models
{
    /// <summary>
    ///     Describes the functions and responsibilities of the multicast listener.
    /// </summary>
    class MCListener
    {
        /// <summary>
        /// Handlers receive each announced control's fields as strings; absent optional fields
        /// arrive as empty strings.
        /// </summary>
        public delegate void ReportControlAction(string ipAddress, string protocol, string controlName, string groupName, string position);

        private const int MC_REPLY_ANNUNC_PORT = 5134;
        private const int ENDPOINT_PORT = 11000;
        private const string MCAST_REPLY_ANNUNC_IP = "224.25.25.50";

        /// <summary>
        /// A new address is parsed on every access.
        /// </summary>
        private static IPAddress MulticastReceiveIP { get { return IPAddress.Parse(MCAST_REPLY_ANNUNC_IP); } }
        private readonly UdpClient _udpClient;

        //Event handler for any discovered control's "Announce" response.
        private readonly ReportControlAction? _reportControl;

        /// <summary>
        /// Shared by all listeners. It only seeds the endpoint passed to EndReceive, which
        /// overwrites it with the sender's address, so it filters nothing.
        /// </summary>
        public static IPAddress NetworkEndpoint { set; get; } = IPAddress.Any;

        private static void DebugMessage(string message)
        {
            System.Diagnostics.Debug.Write("<" + System.DateTime.Now.ToString("HH:mm:ss") + ">  " + message);
        }

        private bool _active = false;

        /// <summary>
        /// failureMessage is empty on success and holds the exception text on failure. After a
        /// failure, the client may never have been created.
        /// </summary>
        public MCListener(ReportControlAction? reportControlMethod, ref string failureMessage)
        {
            failureMessage = "";
            try
            {
                _active = true;
                _reportControl = reportControlMethod;

                //Open a persistent connection to the network to receive UDP messages.
                _udpClient = new UdpClient();
                // Must come before Bind so other sockets on this machine can also bind the
                // announcement port.
                _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, MC_REPLY_ANNUNC_PORT));
                // Joining the group only works after the socket is bound.
                _udpClient.JoinMulticastGroup(MulticastReceiveIP);
                // One receive is outstanding at a time; each callback starts the next.
                _udpClient.BeginReceive(new AsyncCallback(ReceiveUDPMessage), (object)null);

                DebugMessage("Multicast listener started." + System.Environment.NewLine);
            }
            catch (Exception e)
            {
                failureMessage = "Failed to start multicast listener: " + e.ToString();
            }
        }

        public void Stop()
        {
            if (_udpClient != null)
            {
                try
                {
                    DebugMessage("Multicast listener stopped." + System.Environment.NewLine);
                    // Cleared before Close so the callback that closing triggers skips EndReceive
                    // and does not start another receive.
                    _active = false;
                    _udpClient.DropMulticastGroup(MulticastReceiveIP);
                    _udpClient.Close();
                }
                finally
                {
                    _udpClient.Dispose();
                }
            }
        }

        /// <summary>
        ///     Reads the next available UDP transmission.
        /// </summary>
        private void ReceiveUDPMessage(IAsyncResult res)
        {
            DebugMessage("Received UDP message." + System.Environment.NewLine);
            if(_active)
            {
                //Read the next message.
                IPEndPoint RemoteIpEndPoint = new IPEndPoint(NetworkEndpoint, ENDPOINT_PORT);
                if (_udpClient != null && RemoteIpEndPoint != null)
                {
                    // ASCII decoding turns any byte above 0x7F into '?'.
                    string received_data = System.Text.Encoding.ASCII.GetString(_udpClient.EndReceive(res, ref RemoteIpEndPoint));
                    ParseMessage(received_data);
                    _udpClient.BeginReceive(new AsyncCallback(ReceiveUDPMessage), (object)null);
                }
            }
        }

        /// <summary>
        ///     Parses message report from an endpoint and invokes the method to add or update.
        /// </summary>
        private void ParseMessage(string message)
        {
            // Matches a trailing "Redundant - A Grp1", giving position "A" and group "Grp1".
            // Neither part may contain whitespace.
            System.Text.RegularExpressions.Regex redundancyInfoRegex = new System.Text.RegularExpressions.Regex(@"Redundant - (?<POSITION>[^\s]+)\s+(?<GROUPNAME>[^\s]+)$");

            // Exceptions, including any from the report handler, are swallowed, so the receive
            // loop keeps running.
            try
            {
                DebugMessage("UDP message \"" + message + "\"" + System.Environment.NewLine);

                // Separate the message into meaningful pieces based on the colon separating the message type, the facility name and the ip address
                string[] msg_array = message.Split(':');

                // Expected form is "AMService ADD:name:ip:protocol[:description[:redundancy]]". A
                // colon inside any field shifts every later field.
                if (msg_array.Length >= 4 && msg_array[0] == "AMService ADD")
                {
                    //Mandatory items that will always be included.
                    string controlName = msg_array[1].Trim();
                    string ipAddress = msg_array[2].Trim();
                    string protocol = msg_array[3].Trim();

                    //Optional items that may be included.
                    string description = "";
                    string position = "";
                    string groupName = "";

                    if(msg_array.Length > 4)
                    {
                        //Control description exists.
                        description = msg_array[4].Trim();

                        if(msg_array.Length > 5)
                        {
                            //Redundancy information may exist.
                            string input = msg_array[5].Trim();
                            if (redundancyInfoRegex.IsMatch(input))
                            {
                                Match m = redundancyInfoRegex.Match(input.Trim());
                                GroupCollection? groups = m.Groups;
                                if (groups != null)
                                {
                                    position = groups["POSITION"].Value;
                                    groupName = groups["GROUPNAME"].Value;
                                }
                            }
                        }
                    }

                    //Report the discovered control.
                    _reportControl?.Invoke(ipAddress, protocol, controlName, groupName, position);
                }
                else if (msg_array.Length > 1 && msg_array[0] == "AMService ADD") //if not, then report the invalid message in the message window
                {
                    AddTabWindowMessage("Invalid message format: " + message + System.Environment.NewLine, DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both, TextColorType.Default, true);
                }
                else
                {
                    Trace.WriteLine("Unrecognized message on multicast port: \"" + message + "\".");
                }
            }
            catch
            {
            }
        }
    }
}
