/*
 * Pings a list of subscribed IP addresses in the background and keeps two result lists of address
 * strings, one for the latest success and one for the latest failure, which callers read through
 * PingSucceeded and PingFailed. SubscribeNewAddress adds parsed addresses and raises a
 * new-subscriptions flag. PollSubscribers or Run queues DoPollSubscribers on the thread pool,
 * which fires one asynchronous ping per address and then sleeps for the ping timeout before
 * marking itself idle. Replies arrive in PingCompletedCallback, which places each address in the
 * list matching its result. Locks on _subscriptionMutex wrap changes to the subscription list, and
 * locks on _resultsMutex wrap changes to the result lists.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace SecureShell
{
    public static class PingPoller
    {
        private static bool _threadRunning = false;
        private static bool _newSubscriptions = false;
        private static readonly Mutex _resultsMutex = new();
        private static readonly Mutex _subscriptionMutex = new();
        private static readonly List<IPAddress> _subscribedAddresses = [];
        private static readonly List<string> _verifiedAddressStrings = [];
        private static readonly List<string> _failedAddressStrings = [];

        public static void Run()
        {
            if (!_threadRunning)
                ThreadPool.QueueUserWorkItem(new WaitCallback(DoPollSubscribers), null);
        }

        /// <summary>
        /// Results are always cleared, and the subscription list only when clearSubscribers is
        /// true. The new-subscriptions flag is reset in both cases.
        /// </summary>
        public static void Clear(bool clearSubscribers)
        {
            lock (_subscriptionMutex) {
                if (clearSubscribers) {
                    _subscribedAddresses.Clear();
                }
                    lock (_resultsMutex) {
                        _verifiedAddressStrings.Clear();
                        _failedAddressStrings.Clear();
                    }
                _newSubscriptions = false;
            }
        }

        private static void PingCompletedCallback(object? sender, PingCompletedEventArgs e)
        {
            try {
            // DoPollSubscribers passes the target IPAddress as user state, so the address is known
            // even when no reply arrived; the reply address is only a fallback.
            string? addressString = (e.UserState as IPAddress)?.ToString() ?? e.Reply?.Address?.ToString();
            if (!e.Cancelled && addressString != null) {
                lock (_resultsMutex) {
                    // A success removes the address from the failed list and adds it once to the
                    // verified list. An error or a non-success status does the reverse, so each
                    // reply leaves the address only in the list that matches its latest result.
                    if (e.Error == null && e.Reply.Status == IPStatus.Success) {
                        if (_failedAddressStrings.Contains(addressString))
                            _failedAddressStrings.Remove(addressString);
                        if (!_verifiedAddressStrings.Contains(addressString))
                            _verifiedAddressStrings.Add(addressString);
                    } else {
                        if (!_failedAddressStrings.Contains(addressString))
                            _failedAddressStrings.Add(addressString);
                        if (_verifiedAddressStrings.Contains(addressString))
                            _verifiedAddressStrings.Remove(addressString);
                    }
                }
            }
            }
            finally
            {
                // An event is signalled only if an AutoResetEvent was passed as user state.
                // DoPollSubscribers passes the IPAddress instead, so for its pings the cast yields
                // null and nothing is set.
                if (e.UserState != null) {
                    AutoResetEvent? are = e.UserState as AutoResetEvent;
                    are?.Set();
                }
            }
        }

        /// <summary>
        /// _threadRunning stays true through the closing sleep. PollSubscribers and Run therefore
        /// do not queue another round until the replies of this round have had the timeout to
        /// arrive.
        /// </summary>
        private static void DoPollSubscribers(object? state)
        {
            _threadRunning = true;

            lock (_subscriptionMutex) {
                _subscribedAddresses.ForEach(delegate (IPAddress ipAddress) {
                    try {
                        Ping pinger = new();
                        pinger.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);
                        pinger.SendAsync(ipAddress, PingProperties.Timeout, PingProperties.BUFFER, PingProperties.OPTIONS, ipAddress);
                    }
                    catch { }
                } );
            }
            _newSubscriptions = false;

            Thread.Sleep(PingProperties.Timeout);
            _threadRunning = false;
        }

        public static bool SubscribeNewAddress(string addressString)
        {
            IPAddress ipAddress;
            try {
                ipAddress = IPAddress.Parse(addressString);
            }
            catch {
                if (!_failedAddressStrings.Contains(addressString)) {
                    lock (_resultsMutex) {
                        _failedAddressStrings.Add(addressString);
                    }
                }
                return false;
            }
            if (!_subscribedAddresses.Contains(ipAddress)) {
                lock (_subscriptionMutex) {
                    _subscribedAddresses.Add(ipAddress);
                    _newSubscriptions = true;
                    return true;
                }
            }
            return false;
        }

        public static bool NewSubscriptions() => _newSubscriptions;
        /// <summary>
        /// Sets the flag to true exactly when at least one address is subscribed, and returns that
        /// value.
        /// </summary>
        public static bool RefreshSubscriptions() => _newSubscriptions = _subscribedAddresses.Count > 0;

        public static bool PingFailed(string addressString) => _failedAddressStrings.Contains(addressString);

        public static bool PingSucceeded(string addressString) => _verifiedAddressStrings.Contains(addressString);

        /// <summary>
        /// A requested timeout outside 500–30000 ms leaves the current timeout unchanged; for
        /// example, 100 keeps the previous value. Returns true only when a round was queued, which
        /// needs at least one subscription and no round in progress.
        /// </summary>
        public static bool PollSubscribers(int requestedTimeout = PingProperties.DEFAULT_TIMEOUT)
        {
            if (requestedTimeout >= PingProperties.MINIMUM_TIMEOUT && requestedTimeout <= PingProperties.MAXIMUM_TIMEOUT)
                PingProperties.Timeout = requestedTimeout;

            if (_subscribedAddresses.Count > 0 && !_threadRunning) {
                ThreadPool.QueueUserWorkItem(new WaitCallback(DoPollSubscribers), null);
                return true;
            }
            return false;
        }
    }
}
