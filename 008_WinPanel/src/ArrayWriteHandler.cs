/*
 * Writes a float array to a device handle in consecutive chunks, starting as soon as it is
 * constructed. Each chunk is sized to the session's maximum request size, and each completed write
 * advances the index and sends the next chunk. The finished callback gets null after the last
 * chunk succeeds, or the failed request's Result, after which no further chunks are sent.
 */
using System;

namespace WinPanel
{
    public class ArrayWriteHandler
    {
        private readonly Session _session;
        private readonly SlUInt32 _handle;
        private readonly SlFloat32Array _value;
        private readonly Action<string?>? _finished;
        private int _nextIndex;
        /// <summary>
        /// Holds the element count of the chunk in flight, so the completion handler knows how far
        /// to advance.
        /// </summary>
        private int _count;

        public ArrayWriteHandler(Session session, SlUInt32 handle, SlFloat32Array arrayValue, Action<string?>? finished = null)
        {
            _session = session;
            _handle = handle;
            _value = arrayValue;
            _finished = finished;

            _nextIndex = 0;

            WriteNextSegment();
        }

        private int MaxRequestSize => Request.WriteArray.GetNumRequestElements(_session.MaxRequestSize);

        private void WriteNextSegment()
        {
            if (_nextIndex < _value.Size)
            {
                // For example, with 100 elements and a limit of 30 per request, the chunks are 30,
                // 30, 30 and 10. An empty array reports success from the constructor without
                // sending anything.
                _count = Math.Min(_value.Size - _nextIndex, MaxRequestSize);
                _session.Send(new Request.WriteArray(_handle, new SlUInt16(_nextIndex), _value.GetRange(_nextIndex, _count), WriteSegmentFinished));
            } else
                _finished?.Invoke(null);
        }

        private void WriteSegmentFinished(Request request)
        {
            if (request.HasFailed)
            {
                _finished?.Invoke(request.Result);
            } else
            {
                _nextIndex += _count;
                WriteNextSegment();
            }
        }

    }
}
