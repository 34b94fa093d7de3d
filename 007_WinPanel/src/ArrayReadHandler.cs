/*
 * Reads one array parameter's value in a chain of request segments, appending each reply to a
 * buffer until ValueNumBytes bytes have arrived. The full buffer is then parsed into the
 * parameter. Each reply's callback sends the next request, so only one request per handler is
 * outstanding. A failed segment puts the error on the parameter and drops the partial data.
 */
using System;
using System.IO;

namespace WinPanel;

public class ArrayReadHandler
{
    readonly Session _session;
    readonly PanelParameter _parameter;
    readonly MemoryStream _resultStream;
    readonly Action _finished;

    /// <summary>
    /// Set for the whole chain of segment requests, so a poll arriving mid-read is ignored.
    /// </summary>
    bool _reading;

    public int SubscriptionCount;

    public ArrayReadHandler(Session session, PanelParameter parameter, Action finished = null)
    {
        _session = session;
        _parameter = parameter;
        _finished = finished;

        _resultStream = new MemoryStream(parameter.ValueNumBytes);
        SubscriptionCount = 1;
    }

    void RequestNextSegment()
    {
        if (_resultStream.Length < _parameter.ValueNumBytes)
        {
            // The start position counts 4-byte units of data already received; for example, 48
            // buffered bytes request from position 12.
            ushort nextPosition = (ushort)(_resultStream.Length / 4);
            _session.Send(new Request.ReadArray(_parameter.Handle, new SlUInt16(nextPosition), SlUInt16.MAX, ReadSegmentFinished));
        }
        else
        {
            // Rewinding is needed because CopyTo left Position at the end of the appended data.
            _resultStream.Position = 0L;
            _parameter.ParseValue(_resultStream);
            // Truncating to zero also brings Position back to zero, which Update requires before
            // starting another read.
            _resultStream.SetLength(0L);
            _reading = false;
            _finished?.Invoke();
        }
    }

    void ReadSegmentFinished(Request request)
    {
        if (request.HasFailed)
        {
            _parameter.SetError(request.Result);
            _resultStream.SetLength(0L);
            _reading = false;
            _finished?.Invoke();
        }
        else
        {
            // Appending advances Position, which stays nonzero until the value is parsed or
            // discarded.
            request.ReplyStream.CopyTo(_resultStream);
            RequestNextSegment();
        }
    }

    public void Update()
    {
        // A read in progress or a nonzero Position means segments are still being appended, so
        // this poll is skipped rather than starting a second read.
        if (_reading || _resultStream.Position != 0L)
        {
            return;
        }
        _reading = true;
        RequestNextSegment();
    }

    public void Reset()
    {
        _resultStream.SetLength(0L);
        _reading = false;
    }

    public override string ToString()
    {
        return "ArrayReadHandler " + _parameter.FullName;
    }
}
