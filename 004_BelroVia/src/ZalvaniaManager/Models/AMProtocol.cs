using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using AMService;
using static ZalvaniaManager.ControlInterface;
using RequestTuple = System.Tuple<AMService.TRequest, byte[], ZalvaniaManager.ControlInterface.RequestAction, int, int>;

namespace ZalvaniaManager.Models;

// Utility accessors for RequestTuple, which is a Tuple of exactly 5 elements (Item1 ... Item5).
public static class RequestTupleInstance_
{
    public static TRequest Request(this RequestTuple requestTuple) => requestTuple.Item1;
    public static byte[] Data(this RequestTuple requestTuple) => requestTuple.Item2;
    public static RequestAction Action(this RequestTuple requestTuple) => requestTuple.Item3;
    public static int Index1(this RequestTuple requestTuple) => requestTuple.Item4;
    public static int Index2(this RequestTuple requestTuple) => requestTuple.Item5;
}

// Class that encapsulates sending requests and processing data through SSH connections.
public class AMProtocol : IDisposable
{
    /// <summary>
    /// Only one request is in flight at a time; REQ_None here means nothing is awaiting a reply and
    /// the next queued request may be sent.
    /// </summary>
    private TRequest _pendingRequest;
    private byte[] _pendingData;
    private RequestAction _returnResult;
    private int _pendingIndex1;
    private int _pendingIndex2;

    /// <summary>
    /// The timer fires every 50 ms, and each tick adds 50 ms to _delay, so elapsed time is counted
    /// in ticks rather than read from a clock.
    /// </summary>
    private const int CHECK_INTERVAL_MS = 50;
    /// <summary>
    /// Replies that arrive after more than 5 s are still successes, but they are written to the
    /// application log.
    /// </summary>
    private const int REPORTWORTHY_REQUEST_DELAY_MS = 5000;

    /// <summary>
    /// With 50 ms ticks, a default request fails on the tick where _delay reaches 7050, which is
    /// the 141st tick after sending.
    /// </summary>
    private const int DEFAULT_REQUEST_TIMEOUT_MS = 7000;
    public const int SLOW_REQUEST_TIMEOUT_MS = 14000;           // added 12/2/2024 in version 3.36
    public const int FREAKISHLY_SLOW_REQUEST_TIMEOUT_MS = 28000;// added 7/3/24
    private const int GLACIAL_REQUEST_TIMEOUT_MS = 60000;
    private const int MutexWaitTimeoutMs = 1000;            // Mutex wait timeout in milliseconds
    private const int SendMutexWaitTimeoutMs = 200;         // Send() Mutex wait timeout in ms

    private readonly long _sshKey = 0;                      // Socket connection identifier
    private readonly Queue<RequestTuple> _requestQueue = new();
    private readonly Mutex _requestListMutex = new();       // Mutex guarding the request queue while Reset() clears it
    /// <summary>
    /// Send() holds this mutex while it checks and fills the pending fields, so two callers cannot
    /// both find REQ_None and overwrite each other.
    /// </summary>
    private readonly Mutex _sendMutex = new();              // Mutex to prevent _pendingRequest, _pendingData, et al. from
    // being overwritten while being processed.  Overwrites use Send() (via SendRequest()) only
    private readonly System.Timers.Timer? _requestTimer = null;
    private int _delay = 0;
    private int _checkingRequests = 0;                       // 1 while a CheckRequests tick is running
    /// <summary>
    /// Recomputed by SetRequestTimeout() for every request sent, so it always belongs to the
    /// current _pendingRequest.
    /// </summary>
    private int requestTimeoutMs = DEFAULT_REQUEST_TIMEOUT_MS;  // default for most requests, may change based on _pendingRequest
    private readonly object _requestListLock = new();

    /// <summary>
    /// The timer starts polling at once. CheckRequests therefore runs on thread-pool threads for
    /// the whole life of this object.
    /// </summary>
    public AMProtocol(long sshKey)
    {
        _sshKey = sshKey;
        _pendingRequest = TRequest.REQ_None;
        _pendingData = Array.Empty<byte>();
        // Starts with a no-op delegate, so the completion path can call _returnResult without
        // checking for null.
        _returnResult = new RequestAction(NoAction);
        _pendingIndex1 = 0;
        _pendingIndex2 = 0;
        _requestTimer = new System.Timers.Timer();
        _requestTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckRequests);
        _requestTimer.Interval = CHECK_INTERVAL_MS;
        _requestTimer.Enabled = true;
        _requestTimer.Start();
    }

    public void Dispose()
    {
        // Stops the polling. After this, nothing further is sent or completed.
        _requestTimer?.Dispose();
        GC.SuppressFinalize(this);
    }

    public static void NoAction(TRequest request, RequestResult result, List<string> returnValues, int index1, int index2)
    {
        // An empty action delegate, so callers don't have to check for null
    }

    // Append (as C-style *string*) int or string to bytes, terminated with '\0'
    private static void AppendString(List<byte> bytes, string? value)
    {
        // A null or empty value still adds the terminator, so the field count on the wire stays
        // the same. For example, "" becomes just 0.
        if (!string.IsNullOrEmpty(value))
        {
            // Append the string bytes
            bytes.AddRange(Encoding.ASCII.GetBytes(value).ToList());
        }
        
        // Append the terminating '\0' byte
        bytes.Add(0);
    }

    // Append (as C-style string) an integer value to bytes, terminated with '\0'
    private static void AppendInteger(List<byte> bytes, int value) => AppendString(bytes, value.ToString());

    // Transmitted AMProtocol messages are always stored as (ASCII) C-style strings
    private static List<byte> StartRequest(TRequest request)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = new();
        // The request is sent as its decimal ASCII number, not as a binary value. Request 5
        // becomes the two bytes '5', 0.
        AppendInteger(bytes, (int)request);

        return bytes;
    }

    // Extract the constituent fields of the data field of the reply
    private static string[] ExtractStrings(byte[] data)
    {
        // Every field, including the last one, ends with '\0', so Split returns an extra empty
        // element at the end. For example, "12\00\0abc\0" splits into ["12","0","abc",""].
        string s = Encoding.UTF8.GetString(data);
        return s.Split('\0');
    }

    public static byte[] PrepareRequest(TRequest request)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    /// <summary>
    /// Example: request 3 with 12 gives "3\012\0". Each PrepareRequest overload writes its fields
    /// in the same order as its parameters.
    /// </summary>
    public static byte[] PrepareRequest(TRequest request, int intParameter)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the int argument
        AppendInteger(bytes, intParameter);

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    public static byte[] PrepareRequest(TRequest request, string stringParameter)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the string argument
        AppendString(bytes, stringParameter);

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    public static byte[] PrepareRequest(TRequest request, List<int> intParameters)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the int parameters
        foreach (int item in intParameters)
        {
            AppendInteger(bytes, item);
        }

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    public static byte[] PrepareRequest(TRequest request, List<string> stringParameters)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the string parameters
        foreach (string item in stringParameters)
        {
            AppendString(bytes, item);
        }

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    /// <summary>
    /// Example: request 3, 12, "ab" gives "3\012\0ab\0". The int field comes before the string
    /// field.
    /// </summary>
    public static byte[] PrepareRequest(TRequest request, int intParameter, string stringParameter)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the int parameter
        AppendInteger(bytes, intParameter);

        // Append the string parameter
        AppendString(bytes, stringParameter);

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    /// <summary>
    /// All ints are written before all strings. The receiver has to know both counts, because no
    /// count is sent.
    /// </summary>
    public static byte[] PrepareRequest(TRequest request, List<int> intParameters, List<string> stringParameters)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the int parameters
        foreach (int item in intParameters)
        {
            AppendInteger(bytes, item);
        }

        // Append the string parameters
        foreach (string item in stringParameters)
        {
            AppendString(bytes, item);
        }

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    /// <summary>
    /// This is the reverse of the previous overload: all strings come first, then all ints.
    /// </summary>
    public static byte[] PrepareRequest(TRequest request, List<string> stringParameters, List<int> intParameters)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the string parameters
        foreach (string item in stringParameters)
        {
            AppendString(bytes, item);
        }

        // Append the int parameters
        foreach (int item in intParameters)
        {
            AppendInteger(bytes, item);
        }

        // Return the bytes as a byte array
        return bytes.ToArray();
    }

    /// <summary>
    /// The count is written first, so the receiver can read a list of any length. For example,
    /// [4,7] gives "N\02\04\07\0", where N is the request number.
    /// </summary>
    public static byte[] PrepareDynamicIntegerListRequest(TRequest request, List<int> integerList)
    {
        // Initialize the 'bytes' list with the request number terminated with '\0'
        List<byte> bytes = StartRequest(request);

        // Append the count of integers, then each integer in the list
        AppendInteger(bytes, integerList.Count);
        // An empty list still sends the count field, as "0\0".
        integerList.ForEach(i => AppendInteger(bytes, i));

        // Return the bytes as a byte array
        return bytes.ToArray();
    }


    /// <summary>
    /// Returns true whenever any data was read, even if it turns out to be a mismatch or a short
    /// reply. The request is then finished with that error code instead of waiting for the timeout.
    /// </summary>
    private static bool ReplyReceived(long key, TRequest sentRequest, ref RequestResult resultCode,
        ref List<string> returnValues, ref string message)
    {
        // Check for a reply from the RDM device corresponding to the sent request via the SecureShell.EthernetType.DataAvailable() function
        if (SecureShell.EthernetType.DataAvailable(key))
        {
            // A reply has been received, retrieve the data and perform a sanity check on it that it is indeed the reply
            // corresponding to our pending request

            SecureShell.EthernetType.Receive(key, out byte[] returnData, ref message);

            string[] strings = ExtractStrings(returnData);
            // A reply needs at least a request number and a result code. Anything shorter is
            // reported as INPUT_UNDERFLOW.
            if (strings.Length >= 2 && !string.IsNullOrEmpty(strings[1]))
            {
                // Convert.ToInt32 throws on text that is not numeric.
                TRequest replyRequest = (TRequest)Convert.ToInt32(strings[0]);
                if (replyRequest == sentRequest)
                {
                    // The reply is indeed the one corresponding to sentRequest, and non-empty 2nd string.
                    // The second string is the RequestResult code casted as an integer, and
                    // the rest of the strings, if any, contain additional *string* items

                    resultCode = (RequestResult)Convert.ToInt32(strings[1]);
                    // Only the fields after the request number and the result code are handed to
                    // the callback, including the trailing empty element left by Split.
                    returnValues = new List<string>(strings);
                    returnValues.RemoveRange(0, 2);
                }
                else
                {
                    // Wrong reply received (bug or SSH conversion error?)
                    message += $"Wrong request number returned ({replyRequest} != {sentRequest})!{Environment.NewLine}";
                    // A reply to a different request still ends the pending one, so the caller
                    // receives CMD_FAILED rather than waiting for the timeout.
                    resultCode = RequestResult.CMD_FAILED;
                }
            }
            else
            {
                // returnData is empty or a null string ("")
                resultCode = RequestResult.INPUT_UNDERFLOW;
            }

            return true;
        }
        else
        {
            // No reply yet
            return false;
        }
    }

    // Removes the next request from the queue, uses lock to negotiate modification with other threads
    private RequestTuple? GetNextRequest()
    {
        // This lock is shared with EnqueueRequest, so a dequeue and an enqueue never interleave.
        lock (_requestListLock)
        {
            if (_requestQueue.Count > 0)
            {
                return _requestQueue.Dequeue();
            }
            else
            {
                return null;    // Request queue is empty
            }
        }
    }

    // re: modifies queue instance (all threads), uses lock to negotiate modification with other threads
    private void EnqueueRequest(TRequest request, byte[] data, RequestAction action, int index1, int index2)
    {
        lock (_requestListLock)
        {
            // A request whose number and bytes are identical to the pending request or to any
            // queued request is dropped. Its callback and indices are discarded too.
            if (!RedundantRequest(request, data))
            {
                _requestQueue.Enqueue(new RequestTuple(request, data, action, index1, index2));
                // The message is only written once more than 3 requests are waiting, which keeps
                // normal traffic out of the log.
                if (_requestQueue.Count > 3 && MainWindow.VerboseMessages)
                {
                    // Only log when the queue grows beyond a few requests
                    MainWindow.AddTabWindowMessage($"Queued {request} ({index1},{index2}) (queue size = {_requestQueue.Count}).{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default, true);
                }
            }
        }
    }

    private static string RequestLogDescription(TRequest request, int index1, int index2)
    {
        // Indices of 0 or below are left out. For example, (X,2,0) is logged as "X(2)", and
        // (X,0,3) is logged as "X(0,3)".
        if (index2 > 0)
        {
            return $"{request}({index1},{index2})";
        }
        else if (index1 > 0)
        {
            return $"{request}({index1})";
        }
        else return request.ToString();
    }

    private string PendingRequestLogDescription => RequestLogDescription(_pendingRequest, _pendingIndex1, _pendingIndex2);

    // Timer handler: process the reply to the pending request when received, otherwise send the next queued request
    private void CheckRequests(object? source, System.Timers.ElapsedEventArgs args)
    {
        // Skip this tick if the previous one is still running
        if (Interlocked.CompareExchange(ref _checkingRequests, 1, 0) != 0)
        {
            return;
        }
        try
        {
            // The REQ_TIMEOUT value set below stays as the result only when no reply arrived before
            // the limit.
            if (_pendingRequest != TRequest.REQ_None)
            {
                // There's a pending request, check for reply
                RequestResult resultCode = RequestResult.REQ_TIMEOUT;
                List<string> returnValues = new();
                string message = "";

                // This count only moves forward on ticks while a request is pending, and it is reset
                // to 0 on send and on completion.
                _delay += CHECK_INTERVAL_MS;

                bool requestCompleted = false;
                if (ReplyReceived(_sshKey, _pendingRequest, ref resultCode, ref returnValues, ref message))
                {
                    if (_delay > REPORTWORTHY_REQUEST_DELAY_MS)
                    {
                        SecureShell.Utility.AddToApplicationLog($"Success: {PendingRequestLogDescription} took {_delay / 1000.0} seconds.{Environment.NewLine}");
                    }
                    requestCompleted = true;
                }
                else if (_delay > requestTimeoutMs)
                {
                    SecureShell.Utility.AddToApplicationLog($"Failure: {PendingRequestLogDescription} timed out ({_delay / 1000.0} seconds).{Environment.NewLine}");
                    requestCompleted = true;
                }

                if (requestCompleted)
                {
                    // Callbacks always receive at least one element, so index [0] can be read even
                    // after a timeout or an error.
                    if (returnValues.Count < 1)
                    {
                        returnValues.Add("");
                    }

                    // Save current values before clearing pending state
                    TRequest savedRequest = _pendingRequest;
                    int savedIndex1 = _pendingIndex1;
                    int savedIndex2 = _pendingIndex2;
                    RequestAction savedReturnResult = _returnResult;

                    // Clear pending state first to allow subsequent requests to be sent
                    _sendMutex.WaitOne();
                    try
                    {
                        _pendingRequest = TRequest.REQ_None;
                        _pendingData = Array.Empty<byte>();
                        _pendingIndex1 = 0;
                        _pendingIndex2 = 0;
                        _returnResult = new RequestAction(NoAction);
                        _delay = 0;
                    }
                    finally
                    {
                        _sendMutex.ReleaseMutex();
                    }

                    // Invoke callback on UI thread
                    if (savedReturnResult != null)
                    {
                        // Callbacks run on the UI thread, so they can touch controls. They do not
                        // block this timer thread.
                        MainWindow.DoInvoke(() => savedReturnResult(savedRequest, resultCode, returnValues, savedIndex1, savedIndex2));
                    }

                    if (resultCode == RequestResult.REQ_TIMEOUT)
                    {
                        // Report timeouts caused by a lost connection
                        if (!SecureShell.EthernetType.Communicating(_sshKey))
                        {
                            // These two requests are left out of the lost-connection message.
                            if (savedRequest != TRequest.REQ_Terminate && savedRequest != TRequest.REQ_EnableNAT)
                            {
                                MainWindow.AddTabWindowMessage($"Request {savedRequest} timed out because the connection appears to be lost.{Environment.NewLine}",
                                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                            }
                        }
                    }
                }
            }
            else if (_requestQueue.Count > 0)
            {
                // No Pending Request, check Queue
                RequestTuple? nextRequestTuple = GetNextRequest();
                if (nextRequestTuple != null)
                {
                    // Going through SendRequest means the timeout and the mutex rules apply to queued
                    // requests the same way they do to new ones.
                    SendRequest(nextRequestTuple.Request(), nextRequestTuple.Data(), nextRequestTuple.Action(), nextRequestTuple.Index1(), nextRequestTuple.Index2());
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _checkingRequests, 0);
        }
    }

    private bool MatchesPendingRequest(TRequest request, byte[] data) => request == _pendingRequest && Enumerable.SequenceEqual<byte>(_pendingData, data);

    private bool MatchesQueuedRequest(TRequest request, byte[] data) => _requestQueue.Any(rt => rt.Request() == request && Enumerable.SequenceEqual<byte>(rt.Data(), data));

    private bool RedundantRequest(TRequest request, byte[] data) => MatchesPendingRequest(request, data) || MatchesQueuedRequest(request, data);

    private void SetRequestTimeout(TRequest request)
    {
        // Establish the request timeout based on the type of request - slow requests could time out when they shouldn't
        requestTimeoutMs = request switch
        {
            // Requests known to take longer than the default
            TRequest.UserREQ_AreModulesUpToDate or
            TRequest.REQ_GetRTNNetworkConnectionInfo or
            TRequest.REQ_EnableNAT or
            TRequest.REQ_DisableNAT or
            TRequest.UserREQ_GetModuleStatus or
            TRequest.REQ_GetIOModules or
            TRequest.REQ_Login or
            TRequest.REQ_GetConnectionResponse or
            TRequest.REQ_GetAccountInfo or
            TRequest.UserREQ_GetModules or
            TRequest.UserREQ_UpdateModule or
            TRequest.UserREQ_GetUpdateModuleStatus => SLOW_REQUEST_TIMEOUT_MS,                  // Used to require 20 seconds (3.35.3)

            TRequest.REQ_GetAccounts => FREAKISHLY_SLOW_REQUEST_TIMEOUT_MS,                     // Added 7/3/2024 (3.47.4)
            TRequest.REQ_AddAccount or TRequest.REQ_RemoveAccount => SLOW_REQUEST_TIMEOUT_MS, // Were 7 seconds

            _ => DEFAULT_REQUEST_TIMEOUT_MS
        };

        // While a restore is running, no request gets less than the slow timeout. Requests that
        // already have a longer timeout keep it.
        if (BelroVia.Views.RestoreDialog.IsRestoring)
        {
            requestTimeoutMs = System.Math.Max(requestTimeoutMs, SLOW_REQUEST_TIMEOUT_MS);
        }
    }

    public void SendRequest(TRequest request, byte[] data, RequestAction returnResult, int index1 = 0, int index2 = 0)
    {
        // REQ_None is the marker for "nothing pending", so it can never be sent or queued.
        if (request != TRequest.REQ_None)
        {
            // If the mutex cannot be taken within 200 ms, the request is queued instead of
            // blocking the caller.
            if (_sendMutex.WaitOne(SendMutexWaitTimeoutMs))
            {
                // Send request now for any request to RDM
                try
                {
                    if (_pendingRequest == TRequest.REQ_None)
                    {
                        // No pending request, go right ahead and send it
                        try
                        {
                            // The pending fields are set before Send(), so a reply that arrives
                            // early is matched against this request.
                            _pendingRequest = request;
                            _pendingData = data;
                            _returnResult = returnResult;
                            _pendingIndex1 = index1;
                            _pendingIndex2 = index2;
                            _delay = 0;
                            string message = string.Empty;

                            // Must be set before Send(), because the timer may start counting as
                            // soon as the data goes out.
                            SetRequestTimeout(request);

                            SecureShell.EthernetType.Send(_sshKey, data, ref message);
                            // The return happens inside try, so finally still releases the mutex.
                            // The code below is reached only when the request was not sent.
                            return;
                        }
                        catch (Exception ex)
                        {
                            string message = "Error sending request: " + ex.Message + "." + Environment.NewLine;
                            MainWindow.AddTabWindowMessage("Error sending request: " + ex.Message + "." + Environment.NewLine,
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
                        }
                    }
                }
                finally
                {
                    // Ensures releasing of lock object _sendMutex even if early return or exception
                    _sendMutex.ReleaseMutex();
                }
            }
            // A request is pending, sending failed or the send mutex is blocked: queue the request
            EnqueueRequest(request, data, returnResult, index1, index2);
        }
    }

    /// <summary>
    /// Reads the queue without the lock, so the result is only a snapshot.
    /// </summary>
    public bool Busy => _pendingRequest != TRequest.REQ_None || _requestQueue.Count > 0;

    /// <summary>
    /// Returns false when there was nothing to reset, and also when the mutex could not be taken
    /// within 1 s.
    /// </summary>
    public bool Reset()
    {
        if (Busy)
        {
            if (_requestListMutex.WaitOne(MutexWaitTimeoutMs))
            {
                try
                {
                    _requestQueue.Clear();
                    // Marks the slot as free, so the next call to SendRequest sends immediately.
                    _pendingRequest = TRequest.REQ_None;

                    if (MainWindow.VerboseMessages)
                    {
                        MainWindow.AddTabWindowMessage("Reset performed on AMProtocol server." + Environment.NewLine,
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention, true);
                    }

                    return true;
                }
                finally
                {
                    _requestListMutex.ReleaseMutex();
                }
            }
            MainWindow.AddTabWindowMessage("AMProtocol is blocked (Reset failed).  Please close and re-open session." + Environment.NewLine,
                MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error, true);
        }
        return false;
    }
}
