/*
 * Wraps a stream so byte-at-a-time reads go through a 4096-byte buffer and can be abandoned while
 * a read blocks, and splits such a stream into text lines and raw byte runs. CancellableStream
 * fills its buffer with asynchronous reads and checks a cancellation callback every quarter
 * second. Its bulk operations first move a seekable inner stream back to the logical position, so
 * bytes already read ahead are not skipped. LineReader pulls single bytes and ends a line at CR,
 * LF or CRLF. It keeps a pending-CR flag between calls so that ReadBytes can drop the LF of a CRLF
 * before reading the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

sealed class StreamException : Exception {

	public StreamException(string message) : base(message) { }

}

sealed class CancellableStream : Stream {

	private readonly byte[] _buffer;
	private Stream _inner;
	private readonly Func<bool> _isCancelled;
	/// <summary>
	/// The caller's logical position, which trails the inner stream's position by the buffered
	/// bytes not yet returned.
	/// </summary>
	private long _position;
	private int _bufferOffset;
	private int _bufferCount;

	public CancellableStream(Stream stream, Func<bool> isCancelled) {

		if (stream == null) {
			throw new ArgumentNullException(StringTable.Get(37301));
		}

		_inner = stream;
		_isCancelled = isCancelled;
		_buffer = new byte[4096];
		ResetBuffer();
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			_inner?.Dispose();
			_inner = null;
		}

		base.Dispose(disposing);
	}
	/// <summary>
	/// On a seekable inner stream, any bytes still in the buffer are discarded and the logical
	/// position is resynced. On any other stream they are still the next bytes to read, so they stay.
	/// </summary>
	private void ResetBuffer() {
		if (!_inner.CanSeek) {
			return;
		}

		_position = _inner.Position;
		_bufferOffset = 0;
		_bufferCount = 0;
	}

	public override int ReadByte() {
		while (_bufferOffset >= _bufferCount) {
			var asyncResult = _inner.BeginRead(_buffer, 0, _buffer.Length, null, null);

			// Waits in 0.25-second slices so the callback is checked while the read blocks; a null
			// callback never cancels.
			while (!asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(0.25))) {
				if (_isCancelled?.Invoke() ?? false) {
					throw new ReadCancelledException(StringTable.Get(37306));
				}
			}

			var bytesRead = _inner.EndRead(asyncResult);

			_bufferOffset = 0;
			_bufferCount = bytesRead;

			// Zero bytes means end of stream; the buffer is left empty, so a later call tries the
			// inner stream again.
			if (bytesRead == 0) {
				return -1;
			}
		}

		var value = _buffer[_bufferOffset++];

		_position++;

		return value;
	}

	public override bool CanRead => _inner.CanRead;

	public override bool CanSeek => _inner.CanSeek;

	public override bool CanWrite => _inner.CanWrite;

	public override void Flush() {
		_inner.Flush();
	}

	public override long Length => _inner.Length;

	public override long Position {
		get {
			return _position;
		}
		set {
			_inner.Position = value;
			ResetBuffer();
		}
	}

	/// <summary>
	/// Bulk read bypasses the buffer: rewind the inner stream to the logical position, then drop
	/// any bytes read ahead. An inner stream that cannot rewind gives the bytes read ahead first.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count) {
		// Example: after one 4096-byte fill and 10 ReadByte calls, the inner stream sits at 4096
		// while _position is 10, so it is moved back to 10.
		if (_inner.CanSeek) {
			_inner.Position = _position;
		} else if (_bufferOffset < _bufferCount) {
			// Returns only the buffered bytes, possibly fewer than count, which the Stream
			// contract allows.
			var buffered = Math.Min(count, _bufferCount - _bufferOffset);
			Array.Copy(_buffer, _bufferOffset, buffer, offset, buffered);
			_bufferOffset += buffered;
			_position += buffered;
			return buffered;
		}

		var result = _inner.Read(buffer, offset, count);

		ResetBuffer();

		return result;
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin) {
		if (_inner.CanSeek) {
			_inner.Position = _position;
		}

		var result = _inner.Seek(offset, origin);

		ResetBuffer();

		return result;
	}

	public override void SetLength(long value) {
		if (_inner.CanSeek) {
			_inner.Position = _position;
		}

		_inner.SetLength(value);
		ResetBuffer();
	}

	public override void Write(byte[] buffer, int offset, int count) {
		if (_inner.CanSeek) {
			_inner.Position = _position;
		}

		_inner.Write(buffer, offset, count);
		ResetBuffer();
	}

}

sealed class LineReader {

	public LineReader(Stream stream, Encoding encoding) {

		if (stream == null) {
			throw new ArgumentNullException(StringTable.Get(37275));
		}

		if (encoding == null) {
			throw new ArgumentNullException(StringTable.Get(37344));
		}

		_stream = stream;
		_encoding = encoding;
		_pendingCarriageReturn = false;
		_lineBuffer = new List<byte>(1024);
	}

	public void ClearPendingCarriageReturn() {
		_pendingCarriageReturn = false;
	}

	public string ReadLine() {
		var line = _lineBuffer;

		line.Clear();

		while (true) {
			switch (_stream.ReadByte()) {
				// End of stream throws even partway through a line; the bytes gathered so far are
				// discarded.
				case (-1):
					throw new IOException(StringTable.Get(37355));

				case 10:
					// An LF right after a CR completes a CRLF that already ended the previous
					// line, so it is skipped and reading goes on.
					if (_pendingCarriageReturn) {
						_pendingCarriageReturn = false;

						continue;
					}

					break;

				case 13:
					// The line ends at the CR, and the flag tells the next read to drop an LF that
					// follows.
					_pendingCarriageReturn = true;
					break;

				case var value:
					line.Add((byte)value);

					_pendingCarriageReturn = false;
					continue;
			}

			break;
		}

		return _encoding.GetString(_lineBuffer.ToArray());
	}

	public byte[] ReadBytes(int count) {
		var result = new byte[count];
		var index = 0;

		// After a line that ended at CR, the next byte must be the LF of a CRLF; any other byte
		// throws.
		if (_pendingCarriageReturn) {
			_pendingCarriageReturn = false;

			var value = _stream.ReadByte();

			if (value == -1) {
				throw new EndOfStreamException();
			}

			if (value != 10) {
				throw new Exception(StringTable.Get(37317));
			}
		}

		while (index < count) {
			var value = _stream.ReadByte();

			if (value == -1) {
				throw new EndOfStreamException();
			}

			result[index] = Convert.ToByte(value);

			index++;
		}

		return result;
	}

	private readonly Stream _stream;
	private readonly Encoding _encoding;
	private readonly List<byte> _lineBuffer;
	private bool _pendingCarriageReturn;
}
