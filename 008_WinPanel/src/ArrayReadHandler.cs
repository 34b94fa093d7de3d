/*
 * Reads an array parameter's value from the device in segments through the session. Each Update
 * starts a read unless one is already running, then requests elements from the current byte offset
 * until ValueNumBytes bytes have arrived. The complete buffer is then handed to ParseValue and the
 * optional finished callback runs. SubscriptionCount is a reference count that the owning caller
 * raises and lowers, and Reset throws away any partial data.
 */
using System;
using System.IO;

namespace WinPanel
{
    public class ArrayReadHandler
    {
        private readonly Session _session;
        private readonly PanelParameter _parameter;
        private readonly MemoryStream _resultStream;
        private readonly Action? _finished;
        private bool _reading;

        /// <summary>
        /// Starts at 1 for the subscriber that created the handler; callers increment and decrement
        /// it and drop the handler when it reaches zero.
        /// </summary>
        public int SubscriptionCount;

        public ArrayReadHandler(Session session, PanelParameter parameter, Action? finished = null)
        {
            _session = session;
            _parameter = parameter;
            _finished = finished;

            // The capacity is sized to one full value, so a complete read normally needs no
            // reallocation.
            _resultStream = new MemoryStream((int)parameter.ValueNumBytes);

            SubscriptionCount = 1;
        }

        private void RequestNextSegment()
        {
            if (_resultStream.Length < _parameter.ValueNumBytes)
            {
                // Elements are taken as 4 bytes each, so the next index is the byte count divided
                // by 4: after 40 bytes, the next request starts at element 10. The count asks for
                // the maximum, and the loop continues from however many bytes actually come back.
                var index = (ushort)(_resultStream.Length / 4);
                _session.Send(new Request.ReadArray(_parameter.Handle, new SlUInt16(index), SlUInt16.MAX, ReadSegmentFinished));
            }
            else
            {
                // The position is rewound because the segments were appended at the end of the
                // stream.
                _resultStream.Position = 0;
                _parameter.ParseValue(_resultStream);
                _resultStream.SetLength(0);
                _reading = false;
                _finished?.Invoke();
            }
        }

        private void ReadSegmentFinished(Request request)
        {
            if (request.HasFailed)
            {
                // On failure the error is stored on the parameter and the partial buffer is
                // discarded, so the next Update starts again from element 0.
                _parameter.SetError(request.Result);
                _resultStream.SetLength(0);
                _reading = false;
                _finished?.Invoke();
            }
            else
            {
                request.ReplyStream.CopyTo(_resultStream);
                RequestNextSegment();
            }
        }

        public void Update()
        {
            if (_reading)
            {
                // a read is in progress, we will set ourselves up after it
                // to read instead of waiting for a timer to expire
                return;
            }

            _reading = true;
            RequestNextSegment();
        }

        public void Reset()
        {
            _resultStream.SetLength(0);
            _reading = false;
        }

        public override string ToString() => $"ArrayReadHandler {_parameter.FullName}";

    }
}
