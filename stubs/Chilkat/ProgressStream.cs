// Part of the stand-in for the Chilkat library (not to be had here): the local side of a
// transfer, counting the bytes that pass to report Chilkat's percent-done callback and to stop the
// transfer when the callback sets abort.
using System;
using System.IO;

namespace Chilkat
{
	internal sealed class ProgressStream : Stream
	{
		private readonly Stream _inner;
		private readonly long _total;
		private readonly Func<int, bool> _report;
		private long _done;
		private int _lastPercent = -1;

		/// <param name="report">Takes the percent done, returns true to abort.</param>
		public ProgressStream(Stream inner, long total, Func<int, bool> report)
		{
			_inner = inner;
			_total = total;
			_report = report;
		}

		public ProgressStream(Stream inner, long total, SFtp.PercentDone cb)
			: this(inner, total, cb == null ? null : pct => { cb(pct, out bool abort); return abort; }) { }

		public ProgressStream(Stream inner, long total, Ftp2.PercentDone cb)
			: this(inner, total, cb == null ? null : pct => { cb(pct, out bool abort); return abort; }) { }

		private void Advance(int count)
		{
			_done += count;
			if (_report == null || _total <= 0)
				return;
			int percent = (int)Math.Min(100, _done * 100 / _total);
			if (percent == _lastPercent)
				return;
			_lastPercent = percent;
			if (_report(percent))
				throw new OperationCanceledException("Transfer aborted by the application (PercentDone abort).");
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = _inner.Read(buffer, offset, count);
			Advance(n);
			return n;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_inner.Write(buffer, offset, count);
			Advance(count);
		}

		public override bool CanRead => _inner.CanRead;
		public override bool CanSeek => _inner.CanSeek;
		public override bool CanWrite => _inner.CanWrite;
		public override long Length => _inner.Length;
		public override long Position { get => _inner.Position; set => _inner.Position = value; }
		public override void Flush() => _inner.Flush();
		public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
		public override void SetLength(long value) => _inner.SetLength(value);

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
