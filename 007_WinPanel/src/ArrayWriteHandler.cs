/*
 * Writes a float array to the handle in consecutive requests sized to the session's request limit.
 * The constructor sends the first segment. Each success callback advances by the number of
 * elements just sent and sends the next segment. The finished callback gets null when all elements
 * are written and the request result on the first failure.
 */
using System;

namespace WinPanel;

public class ArrayWriteHandler
{
    readonly Session _session;

    readonly SlUInt32 _handle;
    readonly SlFloat32Array _value;

    readonly Action<string> _finished;

    int _nextIndex;
    /// <summary>
    /// Element count of the segment in flight, kept so its completion can advance _nextIndex by
    /// exactly that amount.
    /// </summary>
    int _count;

    public ArrayWriteHandler(Session session, SlUInt32 handle, SlFloat32Array arrayValue, Action<string> finished = null)
    {
        _session = session;

        _handle = handle;
        _value = arrayValue;

        _finished = finished;

        _nextIndex = 0;
        WriteNextSegment();
    }

    int MaxRequestSize => Request.WriteArray.GetNumRequestElements(_session.MaxRequestSize);

    void WriteNextSegment()
    {
        if (_nextIndex < _value.Size)
        {
            // For example, 1000 elements with a 250-element limit are sent as four requests at
            // positions 0, 250, 500 and 750.
            _count = Math.Min(_value.Size - _nextIndex, MaxRequestSize);
            _session.Send(new Request.WriteArray(_handle, new SlUInt16(_nextIndex), _value.GetRange(_nextIndex, _count), WriteSegmentFinished));
        }
        else
            _finished?.Invoke(null);
    }

    void WriteSegmentFinished(Request request)
    {
        if (request.HasFailed)
        {
            // Writing stops at the first failure and the remaining elements are not sent.
            _finished?.Invoke(request.Result);
        }
        else
        {
            _nextIndex += _count;
            WriteNextSegment();
        }
    }
}
