using System.Collections.Generic;

namespace WinPanel
{
    /// <summary>
    /// Polls a set of array parameters on a fixed interval. Each distinct parameter has one
    /// ArrayReadHandler, which is shared and reference-counted across subscribers.
    /// </summary>
    public class ArrayPollingGroup
    {
        private readonly Session _session;
        private readonly Dictionary<PanelParameter, ArrayReadHandler> _readers;
        private readonly OneShotTimer _updateTimer;
        private readonly uint _interval;

        public ArrayPollingGroup(Session session, uint interval)
        {
            _session = session;
            _readers = new Dictionary<PanelParameter, ArrayReadHandler>();
            _updateTimer = new OneShotTimer(Update);
            _interval = interval;

            // The first update is scheduled from the constructor, so polling starts without a
            // separate start call.
            _updateTimer.Fire();
        }

        public void Dispose() => _updateTimer.Dispose();

        public void AddParameter(PanelParameter parameter)
        {
            lock (this)
            {
                // A duplicate add only raises the count; a new handler already starts at 1.
                if (_readers.TryGetValue(parameter, out var handler))
                {
                    handler.SubscriptionCount++;
                }
                else
                {
                    _readers[parameter] = new ArrayReadHandler(_session, parameter);
                }
            }
        }

        public void RemoveParameter(PanelParameter parameter)
        {
            lock (this)
            {
                // The handler is dropped only when its count reaches zero. Removing a parameter
                // that was never added does nothing.
                if (_readers.TryGetValue(parameter, out var handler) && --handler.SubscriptionCount == 0)
                {
                    _readers.Remove(parameter);
                }
            }
        }

        public void Suspend() => _updateTimer.Stop();

        public void Resume()
        {
            lock (this)
            {
                foreach (var pair in _readers)
                {
                    // This discards partly collected segments, so each read after resuming starts
                    // again at element 0.
                    pair.Value.Reset();
                }
            }

            // requests for the first parameter will be queued, the remainder will be requested as a result.
            // give the queue time to empty before starting.
            _updateTimer.Fire(_interval);
        }

        private void Update()
        {
            lock (this)
            {
                // If one array is being polled quickly, then the rest will fall behind
                // since the serial queue is fixed. To fix that every reader handler updated
                // every polling cycle.
                foreach (var keyValuePair in _readers)
                {
                    keyValuePair.Value.Update();
                }
            }

            // The timer is re-armed only after a full cycle, outside the lock, so the interval is
            // measured from the end of the previous cycle.
            _updateTimer.Fire(_interval);
        }
    }
}
