/*
 * Pings hosts with ICMP on thread-pool threads. PingSweeper turns dotted IPv4 regex patterns into
 * numeric address ranges, walks their union in one background sweep, pings addresses that also
 * match a pattern, and collects those that reply; results can be read only after the sweep ends.
 * PingPoller pings a list of subscribed addresses on demand and files each address as succeeded or
 * failed, for callers to query by string. Both use the timeout, payload and options in
 * PingProperties and coordinate with their background work through static flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;


namespace SecureShell
{
    public static class PingProperties
    {
        private const string DATA = "Obtanix AppManager control ping";
        public const int DEFAULT_TIMEOUT = 2500, MINIMUM_TIMEOUT = 500, MAXIMUM_TIMEOUT = 30000;
        /// <summary>
        /// TTL of 64, with the don't-fragment bit set.
        /// </summary>
        public static PingOptions OPTIONS = new PingOptions(64, true);
        public static byte[] BUFFER = Encoding.ASCII.GetBytes(DATA);
        /// <summary>
        /// Serves both as the per-ping timeout and as the wait after the last send. In this code it
        /// changes only through PingPoller.PollSubscribers.
        /// </summary>
        public static int Timeout = DEFAULT_TIMEOUT;
    }

    public static class PingSweeper
    {
        /// <summary>
        /// Inclusive at both ends. Values hold the first octet as the most significant byte on
        /// little-endian hosts.
        /// </summary>
        private class UIntRange
        {
            private uint _min;
            private uint _max;

            public UIntRange(uint min, uint max)
            {
                _min = min;
                _max = max;
            }

            public uint Min
            {
                get {
                    return _min;
                }
            }

            public uint Max
            {
                get {
                    return _max;
                }
            }

            public bool Contains(uint value)
            {
                return value >= _min && value <= _max;
            }
        };

        /// <summary>
        /// Bounds of the union of all ranges. The sweep walks every value between them and skips
        /// values that no range contains.
        /// </summary>
        private static uint _firstIndex = 0;
        private static uint _lastIndex = 0xffffffff;
        private static uint _currentIndex = _firstIndex;
        /// <summary>
        /// Callers set these flags and the sweep loop reads and resets them.
        /// </summary>
        private static bool _threadRunning = false;
        private static bool _rerunRequested = false;
        private static bool _abortRequested = false;
        private static bool _clearRequested = false;
        private static List<UIntRange> _ranges = new List<UIntRange>();
        /// <summary>
        /// Kept in step with _ranges: a pattern is added to both lists or to neither.
        /// </summary>
        private static List<string> _regexPatterns = new List<string>();
        private static List<string> _foundIPAddresses = new List<string>();

        /// <summary>
        /// An empty pattern re-sweeps the existing patterns and returns false if there are none. A
        /// known pattern re-sweeps only when restart is true. A new pattern is parsed into a range.
        /// Returns true when a sweep is queued or a rerun is flagged.
        /// </summary>
        public static bool PingMatchingIPs(string regexPattern, bool restart)
        {
            if (regexPattern == "")
            {
                if (_regexPatterns.Count <= 0)
                    return false;
            }
            else
            {
                if (_regexPatterns.Contains(regexPattern))
                {
                    if (restart == false)
                        return false;
                }
                else
                {
                    _regexPatterns.Add(regexPattern);

                    string q1 = "";
                    string q2 = "";
                    string q3 = "";

                    // "192\.168\.1\..*$" splits into "192", "168", "1", ".*" and "". A pattern
                    // with fewer than four parts is rejected and removed again.
                    string[] quads = regexPattern.Split(new string[] { "\\.", "$" }, StringSplitOptions.None);
                    if (quads.Length < 4)
                    {
                        _regexPatterns.Remove(regexPattern);
                        return false;
                    }
                    q1 = quads[0];
                    q2 = quads[1];
                    q3 = quads[2];
                    string q4 = quads[3];

                    const UInt32 fullMask = 0xffffffff;
                    const UInt32 octetMask = 0xffffff00;

                    UInt32 firstIndex = 0;
                    UInt32 lastIndex = fullMask;

                    UInt32 quad;
                    UInt32 glob;

                    // Each numeric part sets its byte in firstIndex and pins the same byte of
                    // lastIndex; non-numeric parts leave that byte spanning 0–255. For 192, 168,
                    // 1, ".*" this gives first 0x0001A8C0 and last 0xFF01A8C0.
                    if (UInt32.TryParse(q1, out quad))
                    {
                        glob = quad;
                        firstIndex |= glob;
                        lastIndex &= glob | octetMask;
                    }
                    if (UInt32.TryParse(q2, out quad))
                    {
                        glob = quad << 8;
                        firstIndex |= glob;
                        lastIndex &= glob | ~(~octetMask << 8);
                    }
                    if (UInt32.TryParse(q3, out quad))
                    {
                        glob = quad << 16;
                        firstIndex |= glob;
                        lastIndex &= glob | ~(~octetMask << 16);
                    }
                    if (UInt32.TryParse(q4, out quad))
                    {
                        glob = quad << 24;
                        firstIndex |= glob;
                        lastIndex &= glob | ~(~octetMask << 24);
                    }

                    // Reversing the bytes puts the first octet in the top byte, so that example
                    // becomes 0xC0A80100 to 0xC0A801FF, ordered as addresses are.
                    UIntRange range = new UIntRange(
                        BitConverter.ToUInt32(BitConverter.GetBytes(firstIndex).Reverse().ToArray(), 0),
                        BitConverter.ToUInt32(BitConverter.GetBytes(lastIndex).Reverse().ToArray(), 0));
                    _ranges.Add(range);

                    // The first range after a clear replaces the old bounds; later ranges only
                    // widen them.
                    _firstIndex = (_ranges.Count == 1) ? range.Min : Math.Min(_firstIndex, range.Min);
                    _lastIndex = (_ranges.Count == 1) ? range.Max : Math.Max(_lastIndex, range.Max);
                }
            }

            // If a sweep is already running, it is flagged to rewind rather than a second sweep
            // being started.
            if (!_threadRunning) ThreadPool.QueueUserWorkItem(PingSweep, null);
            else _rerunRequested = true;

            return true;
        }

        /// <summary>
        /// A second filter after the range check. Parts such as "1[0-9]" don't parse as numbers, so
        /// their byte spans 0–255 in the range, and the regex narrows it.
        /// </summary>
        private static bool DesiredRange(IPAddress ipAddress)
        {
            return _regexPatterns.Exists(r => (new Regex(r)).IsMatch(ipAddress.ToString()));
        }

        private static void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            try
            {
                // Replies that arrive after Clear has emptied the patterns are dropped.
                if (_regexPatterns.Count == 0)
                {
                    return;
                }

                if (!e.Cancelled && e.Error == null && e.Reply.Status == IPStatus.Success)
                {
                    string str = e.Reply.Address.ToString();
                    lock (_foundIPAddresses)
                    {
                        if (!_foundIPAddresses.Contains(str))
                        {
                            _foundIPAddresses.Add(str);
                        }
                    }
                }
            }
            finally
            {
                (e.UserState as AutoResetEvent)?.Set();
            }
        }

        /// <summary>
        /// Leaves _firstIndex and _lastIndex as they are; the next pattern added resets them,
        /// because it becomes the only range.
        /// </summary>
        private static void _Clear()
        {
            _clearRequested = false;
            _regexPatterns.Clear();
            _ranges.Clear();
            lock (_foundIPAddresses) _foundIPAddresses.Clear();
        }

        /// <summary>
        /// Runs on a pool thread. It walks the combined bounds, pings only values inside some range
        /// that match a pattern and haven't replied yet, then waits one timeout for late replies.
        /// </summary>
        private static void PingSweep(object state)
        {
            _threadRunning = true;

            _rerunRequested = false;
            _abortRequested = false;
            _clearRequested = false;

            uint index = _firstIndex;

            IPAddress ipAddress;
            while (index <= _lastIndex)
            {
                try
                {
                    if (_ranges.Exists(r => r.Contains(index)))
                    {
                        // Reverses the bytes back into the order IPAddress expects: 0xC0A80105
                        // becomes 192.168.1.5.
                        ipAddress = new IPAddress(BitConverter.ToUInt32(BitConverter.GetBytes(index).Reverse().ToArray(), 0));
                        bool known;
                        lock (_foundIPAddresses) known = _foundIPAddresses.Contains(ipAddress.ToString());
                        if (DesiredRange(ipAddress) && !known)
                        {
                            Ping ping = new Ping();
                            ping.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);
                            // SendAsync returns at once. Replies reach PingCompletedCallback while
                            // the loop moves on.
                            ping.SendAsync(ipAddress, PingProperties.Timeout, PingProperties.BUFFER, PingProperties.OPTIONS, null);
                        }
                    }
                }
                catch
                {
                    // Default
                }

                // Thread abort requested
                if (_abortRequested)
                {
                    // Clear() sets this while a sweep runs. The loop stops after the current
                    // address and performs the clear on this thread.
                    _abortRequested = false;
                    if (_clearRequested)
                    {
                        _Clear();
                    }
                    break;
                }

                // Configuration changed - rerun from start
                if (_rerunRequested)
                {
                    // Rewinds to the combined lower bound so that ranges added during the sweep
                    // are covered.
                    _rerunRequested = false;
                    index = _firstIndex;
                }

                System.Threading.Thread.Yield();
                index++;
            }

            // Allow last replies to arrive.
            Thread.Sleep(PingProperties.Timeout);

            // Configuration changed while waiting - sweep again
            if (_rerunRequested)
            {
                // Queues a new sweep without resetting _threadRunning, so callers see one sweep in
                // progress throughout.
                ThreadPool.QueueUserWorkItem(PingSweep, null);
                return;
            }

            _threadRunning = false;
            return;
        }

        /// <summary>
        /// While a sweep runs, the clear is handed to the sweep thread, which empties the lists
        /// before it exits.
        /// </summary>
        public static void Clear()
        {
            if (_threadRunning)
            {
                _abortRequested = true;
                _clearRequested = true;
            }
            else
            {
                _Clear();
            }
        }

        /// <summary>
        /// Also returns 0 during the final wait, so 0 can mean either "still sweeping" or "nothing
        /// found".
        /// </summary>
        public static int FoundIPAddressCount()
        {
            if (_threadRunning)
            {
                return 0;
            }
            return _foundIPAddresses.Count;
        }

        /// <summary>
        /// Returns false while a sweep runs, for an index past the end, or if the copy throws.
        /// </summary>
        public static bool GetFoundIPAddress(int index, IntPtr pResult)
        {
            try
            {
                if (!_threadRunning && index < _foundIPAddresses.Count && _foundIPAddresses.ElementAt(index) != null)
                {
                    Utility.CopyStringToUnmanagedAscii(pResult, _foundIPAddresses.ElementAt(index));

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }

    public static class PingPoller
    {
        private static bool _threadRunning = false;
        private static bool _newSubscriptions = false;
        /// <summary>
        /// Used only as objects for the lock statement. Clear takes the subscription lock and then
        /// the results lock; the callback takes only the results lock.
        /// </summary>
        private static Mutex _resultsMutex = new Mutex();
        private static Mutex _subscriptionMutex = new Mutex();
        private static List<IPAddress> _subscribedAddresses = new List<IPAddress>();
        private static List<String> _verifiedAddressStrings = new List<String>();
        private static List<String> _failedAddressStrings = new List<String>();

        public static void Run()
        {
            // Only execute when the thread is not already running
            if (!_threadRunning) ThreadPool.QueueUserWorkItem(_PollSubscribers, null);
        }

        /// <summary>
        /// Always empties both result lists. It empties subscriptions only when asked, and it
        /// resets the new-subscription flag.
        /// </summary>
        public static void Clear(bool clearSubscribers)
        {
            lock (_subscriptionMutex)
            {
                if (clearSubscribers)
                {
                    _subscribedAddresses.Clear();
                }

                lock (_resultsMutex)
                {
                    _verifiedAddressStrings.Clear();
                    _failedAddressStrings.Clear();
                }
                _newSubscriptions = false;
            }
        }

        private static void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            try
            {
                // Uses the subscribed address passed as user state, so a failure is filed under
                // the string that was subscribed even when no reply address exists.
                String addressString = (e.UserState as IPAddress ?? e.Reply.Address).ToString();

                // Ignore canceled pings
                if (e.Cancelled)
                {
                    return;
                }

                // Only add addresses that have not been processed, and are not already on the list
                lock (_resultsMutex)
                {
                    // Success moves the address out of the failed list and into the verified list,
                    // and failure does the reverse, so each address sits in at most one list.
                    // Cancelled pings leave both lists as they were.
                    if (e.Error == null && e.Reply.Status == IPStatus.Success)
                    {
                        // Clear failed queue
                        if (_failedAddressStrings.Contains(addressString))
                        {
                            _failedAddressStrings.Remove(addressString);
                        }

                        // Add to successful queue
                        if (!_verifiedAddressStrings.Contains(addressString))
                        {
                            _verifiedAddressStrings.Add(addressString);
                        }
                    }
                    else
                    {
                        // Add to failed queue
                        if (!_failedAddressStrings.Contains(addressString))
                        {
                            _failedAddressStrings.Add(addressString);
                        }

                        // Clear successful queue
                        if (_verifiedAddressStrings.Contains(addressString))
                        {
                            _verifiedAddressStrings.Remove(addressString);
                        }
                    }
                }
            }
            finally
            {
                (e.UserState as AutoResetEvent)?.Set();
            }
        }

        /// <summary>
        /// Issues one async ping per subscriber while holding the subscription lock, so Subscribe
        /// and Clear wait only until the sends are issued, not for the replies.
        /// </summary>
        private static void _PollSubscribers(object state)
        {
            _threadRunning = true;

            lock (_subscriptionMutex)
            {
                _subscribedAddresses.ForEach(ipAddress =>
                {
                    try
                    {
                        // Send an asynchronous ping to this address
                        Ping ping = new Ping();
                        ping.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);
                        ping.SendAsync(ipAddress, PingProperties.Timeout, PingProperties.BUFFER, PingProperties.OPTIONS, ipAddress);
                    }
                    catch
                    {
                    }
                });
            }

            _newSubscriptions = false;

            // Allow last replies to arrive.
            Thread.Sleep(PingProperties.Timeout);

            // Stays true through the wait, so PollSubscribers won't start an overlapping pass.
            _threadRunning = false;
            return;
        }

        public static bool SubscribeNewAddress(String addressString)
        {
            IPAddress ipAddress = null;

            try
            {
                ipAddress = IPAddress.Parse(addressString);
            }
            catch
            {
                // Add failed address string:  Should result in fail
                lock (_resultsMutex)
                {
                    // An unparsable string is recorded as failed at once, so PingFailed returns
                    // true for it.
                    if (!_failedAddressStrings.Contains(addressString))
                    {
                        _failedAddressStrings.Add(addressString);
                    }
                }
                return false;
            }

            // Returns false for an address that is already subscribed.
            if (!_subscribedAddresses.Contains(ipAddress))
            {
                lock (_subscriptionMutex)
                {
                    _subscribedAddresses.Add(ipAddress);
                    _newSubscriptions = true;
                    return true;
                }
            }

            return false;
        }

        public static bool NewSubscriptions()
        {
            return _newSubscriptions;
        }

        public static bool RefreshSubscriptions()
        {
            // Sets the flag whenever any subscription exists and returns its new value.
            return _newSubscriptions = (_subscribedAddresses.Count() > 0);
        }

        /// <summary>
        /// Matches only a string equal to the parsed address's ToString() form.
        /// </summary>
        public static bool PingFailed(String addressString)
        {
            return _failedAddressStrings.Contains(addressString);
        }

        public static bool PingSucceeded(String addressString)
        {
            return _verifiedAddressStrings.Contains(addressString);
        }

        public static bool PollSubscribers(int requestedTimeout = PingProperties.DEFAULT_TIMEOUT)
        {
            // Values outside 500–30000 ms keep the current timeout: 100 is ignored, while 5000
            // applies to later pings from both classes.
            if (requestedTimeout >= PingProperties.MINIMUM_TIMEOUT && requestedTimeout <= PingProperties.MAXIMUM_TIMEOUT)
                PingProperties.Timeout = requestedTimeout;

            // Returns true only when a pass was queued.
            if (_subscribedAddresses.Count > 0 && !_threadRunning)
            {
                ThreadPool.QueueUserWorkItem(_PollSubscribers, null);
                return true;
            }

            return false;
        }
    }
}
