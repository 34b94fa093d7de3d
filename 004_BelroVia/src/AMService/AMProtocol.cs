/*
 * Drives a one-at-a-time request and reply exchange with a control server over a Shell session
 * identified by a key. PrepareRequest builds the wire format: the request number, then each
 * parameter, every field being text followed by a zero byte. SendRequest sends at once when
 * nothing is pending and otherwise queues the request, dropping exact duplicates. A 50 ms timer
 * polls for the reply to the single pending request, ends it on reply or timeout, hands the result
 * to the caller's callback through MainWindow.DoInvoke, and then starts the next queued request.
 * The pending fields are shared between callers and the timer thread under _sendMutex, while the
 * queue is guarded by _requestListMutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Timers;
using SecureShell;
using ZalvaniaManager;
using static ZalvaniaManager.ControlInterface;

namespace AMService
{
    // Sends requests to the control server and processes the replies
    internal class AMProtocol
    {
        /// <summary>
        /// The one request awaiting a reply; REQ_None means nothing is in flight. This and the
        /// other pending fields are set together by SendRequest and cleared together by
        /// CheckRequests.
        /// </summary>
        private TRequest _pendingRequest;
        /// <summary>
        /// Bytes of the in-flight request, kept so that an identical new request can be recognised
        /// as redundant.
        /// </summary>
        private byte[] _pendingData;
        private RequestAction _returnResult;
        /// <summary>
        /// Caller-chosen values carried unchanged from SendRequest to the callback.
        /// </summary>
        private int _pendingIndex1;
        private int _pendingIndex2;

        /// <summary>
        /// Timer period and also the amount added to _delay on each tick, so the timeout counts
        /// ticks rather than measured time.
        /// </summary>
        private const int CHECK_INTERVAL_MS = 50;
        private const int DEFAULT_REQUEST_TIMEOUT_MS = 6000;
        private const int SLOW_REQUEST_TIMEOUT_MS = 12000;

        /// <summary>
        /// Static, so these locks are shared by every AMProtocol instance, not held per session.
        /// </summary>
        private static readonly Mutex _requestListMutex = new();
        private static readonly Mutex _sendMutex = new();

        /// <summary>
        /// Session handle passed to every Shell.Send, DataAvailable and Receive call.
        /// </summary>
        private readonly long _sshKey = 0;
        private readonly Queue<Tuple<TRequest, byte[], RequestAction, int, int>> _requestQueue = new();
        private readonly System.Timers.Timer _requestTimer = null;
        /// <summary>
        /// Milliseconds credited to the current request while it waits, reset to zero on send and
        /// on completion.
        /// </summary>
        private int _delay = 0;

        /// <summary>
        /// Replaced by SetRequestTimeout each time a request is actually sent.
        /// </summary>
        private int requestTimeoutMs = DEFAULT_REQUEST_TIMEOUT_MS;

        public AMProtocol(long sshKey)
        {
            _sshKey = sshKey;
            _pendingRequest = TRequest.REQ_None;
            _pendingData = Array.Empty<byte>();
            _returnResult = NoAction;
            _pendingIndex1 = 0;
            _pendingIndex2 = 0;

            // Polling begins as soon as the object is built; Elapsed runs on thread-pool threads,
            // which is why CheckRequestsLocked takes _sendMutex.
            _requestTimer = new System.Timers.Timer();
            _requestTimer.Elapsed += CheckRequestsLocked;
            _requestTimer.Interval = CHECK_INTERVAL_MS;
            _requestTimer.Enabled = true;
            _requestTimer.Start();
        }

        /// <summary>
        /// Default callback that ignores the result; it is put back into _returnResult whenever a
        /// request completes.
        /// </summary>
        public void NoAction(TRequest request, RequestResult result, List<string> returnValues, int index1, int index2)
        { }

        /// <summary>
        /// A null or empty value still writes the terminator, so it arrives as an empty field and
        /// the field count stays the same. Text is encoded as ASCII, so characters outside that
        /// range are replaced by '?'.
        /// </summary>
        private static void AppendString(List<byte> bytes, string value) 
        {
            // Append string
            if (!String.IsNullOrEmpty(value))
                bytes.AddRange(Encoding.ASCII.GetBytes(value).ToList());

            // Append zero as a string terminator
            bytes.Add(0x00); 
        }

        /// <summary>
        /// Integers travel as decimal text, for example 42 becomes the bytes '4', '2', 0x00.
        /// </summary>
        private static void AppendInteger(List<byte> bytes, int value) => AppendString(bytes, value.ToString());

        /// <summary>
        /// Every request starts with its numeric identifier as a terminated string, for example
        /// identifier 5 gives '5', 0x00; parameters follow.
        /// </summary>
        private static List<byte> StartRequest(TRequest request)
        {
            // Build a byte[] array to send to the server
            List<byte> bytes = new();

            // First, the request identifier
            AppendInteger(bytes, (int)request);  

            return bytes;
        }

        private static string[] ExtractStrings(byte[] data)
        {
            // Convert to a string
            string response = Encoding.UTF8.GetString(data);

            // Because each field ends with a zero byte, a reply with fields 5, 0 and abc splits
            // into four elements, the last one empty.
            return response.Split('\0');             
        }

        #region Public Functional Methods

        // May be called from another thread
        private static bool ReplyReceived(long key, TRequest sentRequest, ref RequestResult resultCode, ref List<string> returnValues, ref string message)
        {
            // Check for a reply to any sent request (returned from the server)
            if (Shell.DataAvailable(key))
            {
                // Retrieve the response data
                Shell.Receive(key, out byte[] commandResult, ref message);

                // First convert the byte[] to a string[]
                string[] replyStrings = ExtractStrings(commandResult);

                // If the reply holds an identifier and a result code
                if ((replyStrings.Length >= 2) && (!string.IsNullOrEmpty(replyStrings[1])))
                {
                    // Process the results
                    TRequest requestIdentifier = (TRequest)Convert.ToInt32(replyStrings[0]);

                    // Sanity check
                    if (requestIdentifier == sentRequest)
                    {
                        // Return the result
                        resultCode = (RequestResult)Convert.ToInt32(replyStrings[1]);
                        // Reply layout is identifier, result code, then values; the copy drops the
                        // first two so callers see only the values, including the trailing empty
                        // element left by the final terminator.
                        returnValues = new List<string>(replyStrings);

                        // Remove the first two elements (identifier and result code)
                        returnValues.RemoveRange(0, 2);
                    }
                    else
                    {
                        // Report error
                        message += "Wrong request number returned (" + requestIdentifier + " != " + sentRequest + ")!\n";
                        // A reply for a different request still counts as a finished reply, and
                        // returnValues stays as the caller passed it.
                        resultCode = RequestResult.CMD_FAILED;
                    }
                }
                else 
                {
                    // Report an incomplete reply
                    resultCode = RequestResult.INPUT_UNDERFLOW;
                }               
                
                // True whenever data was read, even for a short or mismatched reply, so the
                // pending request ends instead of waiting for its timeout. A non-numeric
                // identifier or result field makes Convert.ToInt32 throw.
                return true;
            }

            // No data yet: the ref arguments are untouched and the caller keeps waiting.
            return false;
        }

        #region Client Request Preparation Methods

        public static byte[] PrepareRequest(TRequest request)
        {
            List<byte> bytes = StartRequest(request);

            return bytes.ToArray();
        }

        /// <summary>
        /// Example: request 5 with 12 gives '5', 0x00, '1', '2', 0x00.
        /// </summary>
        public static byte[] PrepareRequest(TRequest request, int intParameter)
        {
            List<byte> bytes = StartRequest(request);

            // Add integer parameter
            AppendInteger(bytes, intParameter);

            return bytes.ToArray();
        }

        public static byte[] PrepareRequest(TRequest request, string stringParameter)
        {
            List<byte> bytes = StartRequest(request);

            AppendString(bytes, stringParameter);

            return bytes.ToArray();
        }

        /// <summary>
        /// Integers are written without a count, so the receiver must know how many to expect;
        /// PrepareDynamicIntegerListRequest adds one.
        /// </summary>
        public static byte[] PrepareRequest(TRequest request, List<int> intParameters)
        {
            List<byte> bytes = StartRequest(request);

            // Append all the integer parameters
            foreach (int value in intParameters)
                AppendInteger(bytes, value);

            return bytes.ToArray();
        }

        public static byte[] PrepareRequest(TRequest request, List<string> stringParameters)
        {
            List<byte> bytes = StartRequest(request);

            // Append all the string parameters
            foreach (string value in stringParameters)
                AppendString(bytes, value);

            return bytes.ToArray();
        }

        public static byte[] PrepareRequest(TRequest request, int intParameter, string stringParameter)
        {
            List<byte> bytes = StartRequest(request);

            AppendInteger(bytes, intParameter);

            AppendString(bytes, stringParameter);

            return bytes.ToArray();
        }

        /// <summary>
        /// Integers are written before strings; the next overload writes strings first, so the
        /// overload chosen fixes the field order.
        /// </summary>
        public static byte[] PrepareRequest(TRequest request, List<int> intParameters, List<string> stringParameters)
        {
            List<byte> bytes = StartRequest(request);

            // Append all the integer parameters
            foreach (int intParam in intParameters)
                AppendInteger(bytes, intParam);

            // Append all the string parameters
            foreach (string strParam in stringParameters)
                AppendString(bytes, strParam);

            return bytes.ToArray();
        }

        public static byte[] PrepareRequest(TRequest request, List<string> stringParameters, List<int> intParameters)
        {
            List<byte> bytes = StartRequest(request);

            foreach (string strParam in stringParameters) 
                AppendString(bytes, strParam);

            foreach (int intParam in intParameters)
                AppendInteger(bytes, intParam);

            return bytes.ToArray();
        }

        // Used when order is important
        public static byte[] PrepareDynamicIntegerListRequest(TRequest request, List<int> integerList)
        {
            // Example: the list [7, 3] yields the fields id, 2, 7, 3, letting the receiver read a
            // variable number of values.
            List<byte> bytes = StartRequest(request);

            // Add the number of integers in the list
            AppendInteger(bytes, integerList.Count);

            // Add the integers
            integerList.ForEach(i => AppendInteger(bytes, i));

            return bytes.ToArray();
        }

        #endregion

        #region Request Queue Processing Methods

        /// <summary>
        /// The count is checked before taking the lock; null comes back when the queue is empty or
        /// the lock is not obtained within one second.
        /// </summary>
        private Tuple<TRequest, byte[], RequestAction, int, int> GetNextRequest()
        {
            if (_requestQueue.Count > 0)
            {
                // Wait for the Request List to be available
                if (_requestListMutex.WaitOne(1000))
                {
                    try
                    {
                        // Get the next item in the request list
                        return _requestQueue.Dequeue();
                    }
                    finally
                    {
                        _requestListMutex.ReleaseMutex();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// If the queue lock is not obtained within a second, the request is dropped without notice
        /// and its callback never runs.
        /// </summary>
        private void EnqueueRequest(TRequest request, byte[] data, RequestAction action, int index1, int index2)
        {
            // Wait for the Request List to be available
            if (_requestListMutex.WaitOne(1000))
            {
                // A duplicate of the pending or of a queued request is discarded together with its
                // callback and indexes, so only the first caller is notified.
                try
                {
                    // Check for redundancy (does the queue or pending request already contain the request?)
                    if (!RedundantRequest(request, data))
                        // Add it to the queue
                        _requestQueue.Enqueue(new Tuple<TRequest, byte[], RequestAction, int, int>(request, data, action, index1, index2));
                }
                finally
                {
                    _requestListMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Timer entry point. WaitOne(0) makes a tick return at once when SendRequest or an earlier
        /// slow tick holds the pending state, so ticks skip instead of piling up.
        /// </summary>
        private void CheckRequestsLocked(object source, ElapsedEventArgs args)
        {
            // Skip this tick while another tick or a sender holds the pending state
            if (!_sendMutex.WaitOne(0))
                return;
            try
            {
                CheckRequests(source, args);
            }
            finally
            {
                _sendMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Each tick does one thing: advance and check the pending request, or start the next
        /// queued one. After a request completes, the next is therefore sent on the following tick.
        /// </summary>
        private void CheckRequests(object source, ElapsedEventArgs args)
        {
            // The timer has elapsed

            if (_pendingRequest != TRequest.REQ_None)
            {
                // A request is pending
                RequestResult resultCode = RequestResult.REQ_TIMEOUT;
                // resultCode starts as REQ_TIMEOUT and returnValues empty, which is what the
                // callback receives when the wait runs out.
                List<string> returnValues = new();
                string message = "";

                // Worked example: with the 6000 ms default, _delay > requestTimeoutMs first holds
                // at 6050, on the 121st tick; the 12000 ms limit ends on the 241st.
                _delay += CHECK_INTERVAL_MS;

                bool completed = false;
                if (ReplyReceived(_sshKey, _pendingRequest, ref resultCode, ref returnValues, ref message))
                {
                    Trace.WriteLine("Success: " + _pendingRequest + " --" + message);
                    completed = true;
                }
                else if (_delay > requestTimeoutMs)
                {
                    Utility.AddToApplicationLog("Failure: " + _pendingRequest + " timed out.\n");
                    completed = true;
                }

                // We are done
                if (completed)
                {
                    // Get pending request items and clear pending values
                    TRequest request = _pendingRequest;
                    // Values are copied to locals before the fields are cleared, so the callback
                    // sees this request's data even if another request starts before it runs.
                    int index1 = _pendingIndex1;
                    int index2 = _pendingIndex2;
                    // A null callback given to SendRequest means no notification; otherwise the
                    // call is handed to MainWindow.DoInvoke. Clearing _pendingRequest to REQ_None
                    // below is what lets SendRequest and the next tick send again.
                    RequestAction returnResult = _returnResult;

                    _pendingRequest = TRequest.REQ_None;
                    _pendingData = Array.Empty<byte>();
                    _pendingIndex1 = 0;
                    _pendingIndex2 = 0;
                    _returnResult = NoAction;
                    _delay = 0;

                    // Return the result, if requested to do so
                    if (returnResult != null) 
                        MainWindow.DoInvoke(() => { returnResult(request, resultCode, returnValues, index1, index2); });
                }
            }
            else if (_requestQueue.Count > 0)
            {
                // Get the next queued request
                Tuple<TRequest, byte[], RequestAction, int, int> nextRequest = GetNextRequest();

                // A null here means the lock timed out, and the request stays queued for a later
                // tick. This thread already owns _sendMutex, and a Mutex can be acquired again by
                // its owner, so SendRequest's wait succeeds and the request is sent.
                if (nextRequest != null)
                    // Send the request
                    SendRequest(nextRequest.Request(), nextRequest.Data(), nextRequest.Action(), nextRequest.Index1(), nextRequest.Index2());
            }
        }

        #endregion

        #region Request Transmission and Redundancy Detection

        private bool MatchesPendingRequest(TRequest request, byte[] data)
        {
            // Byte-for-byte comparison; the data includes the identifier, so only identical
            // parameters match.
            return request == _pendingRequest && _pendingData.SequenceEqual(data); ;
        }

        private bool MatchesQueuedRequest(TRequest request, byte[] data)
        {
            // Scans the whole queue; EnqueueRequest calls it while holding _requestListMutex.
            return _requestQueue.Any(rt => rt.Request() == request && rt.Data().SequenceEqual(data));
        }

        private bool RedundantRequest(TRequest request, byte[] data)
        {
            return MatchesPendingRequest(request, data) || MatchesQueuedRequest(request, data);
        }

        private void SetRequestTimeout(TRequest request)
        {
            // Only UserREQ_AreModulesUpToDate gets the 12 s limit; every other request gets 6 s.
            requestTimeoutMs = request switch
            {
                TRequest.UserREQ_AreModulesUpToDate => SLOW_REQUEST_TIMEOUT_MS,
                _ => DEFAULT_REQUEST_TIMEOUT_MS,
            };
        }

        /// <summary>
        /// Sends at once when nothing is pending. If a request is in flight, RequestCollision is
        /// reported and this one is queued; if the send lock is not free within 200 ms, or
        /// Shell.Send throws, it also ends up in EnqueueRequest. REQ_None is ignored.
        /// </summary>
        public void SendRequest(TRequest request, byte[] data, RequestAction returnResult, int index1 = 0, int index2 = 0)
        {
            if (request != TRequest.REQ_None)
            {
                // Wait for the request to be allowed (the mutex to be released)
                if (_sendMutex.WaitOne(200))
                {
                    try
                    {
                        if (_pendingRequest == TRequest.REQ_None)
                        {
                            try
                            {
                                // Only send if no request is pending
                                _pendingRequest = request;
                                _pendingData = data;
                                _returnResult = returnResult;
                                _pendingIndex1 = index1;
                                _pendingIndex2 = index2;
                                // Pending state is set before Shell.Send so that a quick reply is
                                // matched to this request on the next tick; the return value of
                                // Send is discarded.
                                _delay = 0;

                                string message = string.Empty;

                                SetRequestTimeout(request);
                                _ = Shell.Send(_sshKey, data, ref message);
                                // Returning skips EnqueueRequest, while the finally still releases
                                // _sendMutex.
                                return;
                            }
                            catch (Exception e)
                            {
                                // The exception is logged, then control continues to
                                // EnqueueRequest, where redundancy filtering applies.
                                string exceptionMessage = $"Error sending request: {e.Message}.\n";
                                Utility.AddToApplicationLog(exceptionMessage);
                            }
                        }
                        else
                            ControlInterface.RequestCollision();

                    }
                    finally
                    {
                        _sendMutex.ReleaseMutex();
                    }
                }

                // Reached when the lock timed out, another request was pending or the send threw.
                EnqueueRequest(request, data, returnResult, index1, index2);
            }
        }

        /// <summary>
        /// Read without either lock, so the answer can be out of date by the time the caller acts
        /// on it.
        /// </summary>
        public bool Busy
        {
            get
            {
                return _pendingRequest != TRequest.REQ_None || _requestQueue.Count > 0;
            }
        }

        /// <summary>
        /// Returns false without change when idle. Under the queue lock it empties the queue and
        /// marks nothing pending; the dropped requests' callbacks are never called, and the other
        /// pending fields keep their values until the next SendRequest overwrites them.
        /// </summary>
        public bool Reset()
        {
            if (!Busy) return false;

            if (_requestListMutex.WaitOne(1000))
            {
                try
                {
                    _requestQueue.Clear();
                    _pendingRequest = TRequest.REQ_None;
                    if (MainWindow.VerboseMessages)
                        MainWindow.AddTabWindowMessage("Reset performed on AMProtocol server." + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention, true);
                    return true;
                }
                finally
                {
                    _requestListMutex.ReleaseMutex();
                }
            }
            else MainWindow.AddTabWindowMessage("AMProtocol is blocked (Reset failed).  Please close and re-open session." + Environment.NewLine, MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
               
            // Also reached when the queue lock is not obtained within a second, after the message
            // asking the user to reopen the session.
            return false;
        }

        #endregion

        #endregion
    }
}
