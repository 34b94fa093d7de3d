/*
 * Polls a set of array parameters on a repeating schedule built from a one-shot timer. Each Update
 * re-arms the timer with _interval, so polling continues until Suspend stops it. Every pass asks
 * each parameter's ArrayReadHandler to start a read. Parameters are reference-counted, so several
 * subscribers share one handler.
 */
using System.Collections.Generic;

namespace WinPanel;

public class ArrayPollingGroup
{
    readonly Session _session;
    readonly Dictionary<PanelParameter, ArrayReadHandler> _readers;
    readonly OneShotTimer _updateTimer;
    readonly uint _interval;

    public ArrayPollingGroup(Session session, uint interval)
    {
        _session = session;
        _readers = new Dictionary<PanelParameter, ArrayReadHandler>();
        // The timer is started at once, so the first Update follows construction and each later
        // pass is re-armed with _interval.
        _updateTimer = new OneShotTimer(Update);
        _interval = interval;
        _updateTimer.Fire();
    }

    public void Dispose()
    {
        _updateTimer.Dispose();
    }

    public void AddParameter(PanelParameter parameter)
    {
        // The lock serializes changes to _readers with the Update and Resume loops that enumerate
        // it.
        lock (this)
        {
            if (_readers.TryGetValue(parameter, out ArrayReadHandler readHandler))
            {
                // A repeated add only counts another subscriber; the first add creates the handler
                // with a count of one.
                readHandler.SubscriptionCount++;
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
            if (_readers.TryGetValue(parameter, out ArrayReadHandler readerHandler))
            {
                // The handler is dropped only when its last subscriber leaves; removing an unknown
                // parameter does nothing.
                if (--readerHandler.SubscriptionCount == 0)
                {
                    _readers.Remove(parameter);
                }
            }
        }
    }

    public void Suspend()
    {
        _updateTimer.Stop();
    }

    public void Resume()
    {
        lock (this)
        {
            foreach (var reader in _readers)
            {
                // Discarding partial data and clearing the reading flag keeps an interrupted read
                // from blocking later polls.
                reader.Value.Reset();
            }
        }
        _updateTimer.Fire(_interval);
    }

    void Update()
    {
        lock (this)
        {
            foreach (var reader in _readers)
            {
                reader.Value.Update();
            }
        }
        _updateTimer.Fire(_interval);
    }
}
