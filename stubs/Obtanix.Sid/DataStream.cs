// Stand-in for Obtanix.Utility.DataStream (the library cannot be had here): a stream wrapper that
// reads and writes unsigned 8-bit values, as far as WinPanel and the SID stand-in use it.
using System;
using System.IO;

namespace Obtanix.Utility
{
    public class DataStream : IDisposable
    {
        private readonly Stream _stream;
        private readonly bool _ownsStream;

        public DataStream(Stream stream, bool bigEndian, bool ownsStream)
        {
            _stream = stream;
            BigEndian = bigEndian;
            _ownsStream = ownsStream;
        }

        public bool BigEndian { get; }

        public long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        public byte ReadUInt8()
        {
            int b = _stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        public void WriteUInt8(byte value) => _stream.WriteByte(value);

        public void Dispose()
        {
            if (_ownsStream) _stream.Dispose();
        }
    }
}
