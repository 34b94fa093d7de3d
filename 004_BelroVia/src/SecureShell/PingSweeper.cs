/*
 * Sweeps IPv4 address ranges described by dotted regex patterns and collects the addresses that
 * answer a ping. PingMatchingIPs stores a pattern, turns it into a numeric range and widens the
 * overall first and last bounds. It then starts PingSweep on the thread pool, or flags a rerun if
 * a sweep is already running. PingSweep walks the bounds in big-endian numeric order and pings
 * each address that lies in a range, matches a pattern and has not been found yet. It then waits
 * one timeout for replies and acts on any abort, clear or rerun flag set meanwhile. Found
 * addresses are reported only while no sweep runs.
 */
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace SecureShell
{
    public static class PingSweeper
    {
        /// <summary>
        /// The bounds are in big-endian numeric order, so incrementing walks addresses in dotted
        /// order. They cover the whole address space until the first pattern sets them.
        /// </summary>
        private static uint _firstIndex = 0;  // setting default range to all possible addresses
        private static uint _lastIndex = 0xFFFFFFFF;
        private static bool _threadRunning = false;
        private static bool _rerunRequested = false;
        private static bool _abortRequested = false;
        private static bool _clearRequested = false;
        private static readonly List<UIntRange> _ranges = [];
        private static readonly List<string> _regexPatterns = [];
        private static readonly List<string> _foundIPAddresses = [];

        class UIntRange
        {
            private readonly uint _min;
            private readonly uint _max;

            public UIntRange(uint min, uint max)
            {
                _min = min;
                _max = max;
            }
            public uint Min => _min;
            public uint Max => _max;
            public bool Contains(uint value) => _min <= value && value <= _max;
        }

        /// <summary>
        /// An empty pattern reruns the sweep over the stored patterns, or returns false if there
        /// are none. A known pattern returns false unless restart is true, in which case it sweeps
        /// again without adding a range.
        /// </summary>
        public static bool PingMatchingIPs(string regexPattern, bool restart)
        {
            if (regexPattern == "") {
                if (!(_regexPatterns.Count > 0))
                    return false;
            } else {
                if (_regexPatterns.Contains(regexPattern)) {
                if (!restart)
                    return false;
                } else {
                // Splitting on the escaped dot and "$" yields the octets as text. For example,
                // 192\.168\.1\.\d+$ gives "192", "168", "1", \d+ and "". A pattern with fewer than
                // three escaped dots is rejected before it is stored.
                string[] piece = regexPattern.Split(new string[] { @"\.", "$" }, StringSplitOptions.None);
                if (piece.Length < 4)
                    return false;
                _regexPatterns.Add(regexPattern);
                string b3 = "", b2 = "", b1 = "", b0 = "";
                b3 = piece[0];
                b2 = piece[1];
                b1 = piece[2];
                b0 = piece[3];

//  Little-Endian computed, then flipped for Big-Endian range test

                uint min = 0;
                uint max = 0xFFFFFFFF;

                uint tmp = 0;

                if (uint.TryParse(b3, out uint num)) {
                tmp = num << 0;
                min |= tmp;
                max &= tmp | 0xFFFFFF00;
                }

                if (uint.TryParse(b2, out uint num1)) {
                tmp = num1 << 8;
                min |= tmp;
                max &= tmp | 0xFFFF00FF;
                }

                if (uint.TryParse(b1, out uint num2)) {
                tmp = num2 << 16;
                min |= tmp;
                max &= tmp | 0xFF00FFFF;
                }

                if (uint.TryParse(b0, out uint num3)) {
                tmp = num3 << 24;
                min |= tmp;
                max &= tmp | 0x00FFFFFF;
                }

                UIntRange range = new(
                    BitConverter.ToUInt32(BitConverter.GetBytes(min).Reverse().ToArray(), 0), // Little-Endian to Big-Endian
                    BitConverter.ToUInt32(BitConverter.GetBytes(max).Reverse().ToArray(), 0));  // Little-Endian to Big-Endian

                _ranges.Add(range);
                // The first range sets the bounds outright, replacing the full-space defaults;
                // later ranges only widen them.
                _firstIndex = _ranges.Count == 1 ? range.Min : Math.Min(_firstIndex, range.Min);
                _lastIndex = _ranges.Count == 1 ? range.Max : Math.Max(_lastIndex, range.Max);
                }
            }

            if (!_threadRunning) {
                ThreadPool.QueueUserWorkItem(new WaitCallback(PingSweep), null);
            } else {
                _rerunRequested = true;
            }

            return true;
        }

        /// <summary>
        /// The numeric bounds can include addresses a pattern rejects, such as those lying between
        /// disjoint ranges. An unparsed octet like 1[0-5] also spans 0–255 in the range but only
        /// 10–15 in the regex. Each candidate is therefore rechecked against every stored pattern.
        /// </summary>
        private static bool DesiredRange(System.Net.IPAddress ipAddress)  // Regex check important for non-contiguous ranges
        {
            return _regexPatterns.Exists(delegate (string r) {
                Regex regex = new(r);
                return regex.IsMatch(ipAddress.ToString()); });
        }

        /// <summary>
        /// Only successful replies are recorded, once each, under a lock on the list. Replies that
        /// arrive after a clear has emptied the patterns are dropped. Sweep pings pass null user
        /// state, so the finally has no event to signal for them.
        /// </summary>
        private static void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            try
            {
            if (_regexPatterns.Count == 0)
                return;
            if (!e.Cancelled && e.Error == null && e.Reply != null && e.Reply.Status == IPStatus.Success) {
                string addressString = e.Reply.Address.ToString();
                lock (_foundIPAddresses) {
                if (!_foundIPAddresses.Contains(addressString))
                    _foundIPAddresses.Add(addressString);
                }
            }
            return;
            }
            finally
            {
                if (e.UserState != null) {
                    AutoResetEvent? are = e.UserState as AutoResetEvent;
                    are?.Set();
                }
            }
        }

        private static void DoClear()
        {
            _clearRequested = false;
            _regexPatterns.Clear();
            _ranges.Clear();
            _foundIPAddresses.Clear();
        }

        /// <summary>
        /// The flags are reset at the start, so requests made before this sweep began are absorbed
        /// by it.
        /// </summary>
        private static void PingSweep(object? state)
        {
            _threadRunning = true;
            _rerunRequested = false;
            _abortRequested = false;
            _clearRequested = false;

            for (uint uiBigEndian = _firstIndex; uiBigEndian <= _lastIndex; uiBigEndian++) {
            try
            {
                // Addresses outside every range are skipped without a regex check, and addresses
                // already found are not pinged again.
                if (_ranges.Exists(delegate (UIntRange r) { return r.Contains(uiBigEndian); })) {
                    // The IPAddress constructor takes the address in network byte order as stored
                    // in memory, so the big-endian counter is byte-swapped back first. For
                    // example, 0xC0A80101 becomes 0x0101A8C0, which is 192.168.1.1.
                    uint uiLittleEndian = BitConverter.ToUInt32(BitConverter.GetBytes(uiBigEndian).Reverse().ToArray(), 0);  // Big-Endian to Little-Endian
                    System.Net.IPAddress ipAddress = new(uiLittleEndian);
                    if (DesiredRange(ipAddress)) {
                        if (!_foundIPAddresses.Contains(ipAddress.ToString())) {
                            Ping pinger = new();
                            pinger.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);
                            pinger.SendAsync(ipAddress, PingProperties.Timeout, PingProperties.BUFFER, PingProperties.OPTIONS, null);
                        }
                    }
                }
            }
            catch { }
            // An abort ends the loop and applies any pending clear. A rerun resets the counter to
            // the first bound, which may have been widened meanwhile. The explicit stop at
            // uint.MaxValue is needed because incrementing past it wraps to 0, and the loop test
            // would never fail.
            if (_abortRequested) {
                _abortRequested = false;
                if (_clearRequested)
                    DoClear();
                break;
            } else if (_rerunRequested) {
                _rerunRequested = false;
                uiBigEndian = _firstIndex;
            } else if (uiBigEndian == uint.MaxValue) {
                break;
            }
            Thread.Yield();
            }
            // The sleep gives the last pings time to reply. A clear requested during it is applied
            // here. A rerun requested during it queues a fresh sweep and returns with
            // _threadRunning still true, so no second sweep can start in between.
            Thread.Sleep(PingProperties.Timeout);
            if (_clearRequested)
                DoClear();
            else if (_rerunRequested) {
                // Configuration changed while waiting - sweep again
                ThreadPool.QueueUserWorkItem(new WaitCallback(PingSweep), null);
                return;
            }
            _threadRunning = false;
        }

        /// <summary>
        /// While a sweep runs, clearing is left to the sweep thread through the abort and clear
        /// flags.
        /// </summary>
        public static void Clear()
        {
            if (_threadRunning) {
                _abortRequested = true;
                _clearRequested = true;
            } else {
                DoClear();
            }
        }

        /// <summary>
        /// Returns 0 while a sweep runs, so callers see results only after a sweep has finished;
        /// GetFoundIPAddress likewise returns false during a sweep.
        /// </summary>
        public static int FoundIPAddressCount()
        {
            return _threadRunning ? 0 : _foundIPAddresses.Count;
        }

        public static bool GetFoundIPAddress(int index, nint pResult)
        {
            try {
            if (!_threadRunning && index < _foundIPAddresses.Count) {
                string? result = _foundIPAddresses.ElementAt(index);
                if (result != null) {
                    Utility.CopyStringToUnmanagedAscii(pResult, result);
                    return true;
                }
            }
            }
            catch { }
            return false;
        }
    }
}
