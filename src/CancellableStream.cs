using System;
using System.IO;

/// <summary>
/// A stream that allows specifying a function that is called if an operation is blocking for too long.
/// </summary>

internal sealed class CancellableStream : Stream {
	/// <summary>
	/// Read-ahead buffer for ReadByte. Bytes from bufferPosition up to bufferLength have been
	/// fetched but not yet returned.
	/// </summary>
	private readonly byte[] buffer;
	private Stream stream;
	private readonly Func<bool> checkTimeout;
	/// <summary>
	/// This is the logical position callers see. When the stream is seekable, it trails the wrapped
	/// stream's position by the unread buffered bytes.
	/// </summary>
	private long position;
	private int bufferPosition;
	private int bufferLength;

	/// <summary>
	/// Initializes a new instance of the <see cref="CancellableStream"/> class.
	/// </summary>
	/// <param name="stream">The stream to wrap.</param>
	/// <param name="checkTimeout">A function that returns true if the operation should be aborted or false if it should continue to block.</param>

	public CancellableStream(Stream stream, Func<bool> checkTimeout) {
		if (stream == null)
			throw new ArgumentNullException(EncryptedStrings.Get(2497));

		this.stream = stream;
		this.checkTimeout = checkTimeout;
		this.buffer = new byte[4096];
		// When the wrapped stream is seekable, position starts at its current position, not at
		// zero.
		ResetBuffer();
	}

	/// <summary>
	/// Releases the unmanaged resources used by the <see cref="CancellableStream"/> and optionally releases the managed resources.
	/// </summary>
	/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>

	protected override void Dispose(bool disposing) {
		// The null check makes a repeated Dispose skip the wrapped stream.
		if (disposing && stream != null) {
			stream.Dispose();
			stream = null;
		}

		base.Dispose(disposing);
	}

	private void ResetBuffer() {
		// On a stream that cannot seek, the bytes read ahead are still the next ones to read.
		if (!stream.CanSeek)
			return;
		position = stream.Position;
		bufferPosition = 0;
		bufferLength = 0;
	}

	/// <summary>
	/// Reads a byte from the stream and advances the position within the stream
	/// by one byte, or returns -1 if at the end of the stream.
	/// </summary>
	/// <returns>
	/// The unsigned byte cast to an Int32, or -1 if at the end of the stream.
	/// </returns>

	public override int ReadByte() {
		for (; bufferPosition >= bufferLength;) {
			var asyncResult = stream.BeginRead(buffer, 0, buffer.Length, null, null);
			for (; ; ) {
				// Waits in 0.25 s slices, so checkTimeout is polled about four times a second
				// while the read blocks. A null checkTimeout never aborts.
				var completed = asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(0.25));
				if (!completed) {
					if (checkTimeout?.Invoke() ?? false)
						throw new StreamTimeoutException(EncryptedStrings.Get(2522));
				}

				if (completed)
					break;
			}

			// This is reached only after the wait handle signalled, so EndRead does not block.
			int bytesRead = stream.EndRead(asyncResult);
			bufferPosition = 0;
			bufferLength = bytesRead;

			// Zero bytes means end of stream. The buffer stays empty, so a later call starts a
			// fresh read.
			if (bytesRead == 0)
				return -1;
		}

		byte value = buffer[bufferPosition];
		bufferPosition++;
		position++;
		return value;
	}

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
	/// </summary>
	/// <value>
	/// <b>true</b> if the stream supports reading; otherwise <b>false</b>.
	/// </value>

	public override bool CanRead => stream.CanRead;

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
	/// </summary>
	/// <value>
	/// <b>true</b> if the stream supports seeking; otherwise <b>false</b>.
	/// </value>
	public override bool CanSeek => stream.CanSeek;

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
	/// </summary>
	/// <value>
	/// <b>true</b> if the stream supports writing; otherwise <b>false</b>.
	/// </value>

	public override bool CanWrite => stream.CanWrite;

	/// <summary>
	/// When overridden in a derived class, clears all buffers for this stream and causes any buffered
	/// data to be written to the underlying device.
	/// </summary>

	public override void Flush() {
		stream.Flush();
	}

	/// <summary>
	/// When overridden in a derived class, gets the length in bytes of the stream.
	/// </summary>
	/// <value>
	/// A long value representing the length of the stream in bytes.
	/// </value>

	public override long Length => stream.Length;

	/// <summary>
	/// When overridden in a derived class, gets or sets the position within the current stream.
	/// </summary>
	/// <value>
	/// The current position within the stream.
	/// </value>

	public override long Position {
		get => position;
		set {
			stream.Position = value;
			ResetBuffer();
		}
	}

	/// <summary>
	/// When overridden in a derived class, reads a sequence of bytes from the current stream and advances
	/// the position within the stream by the number of bytes read.
	/// </summary>
	/// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified
	/// byte array with the values between <paramref name="offset" /> and
	/// (<paramref name="offset" /> + <paramref name="count" /> - 1) replaced by the bytes read from
	/// the current source.</param>
	/// <param name="offset">The zero-based byte offset in <paramref name="buffer" /> at which to begin
	/// storing the data read from the current stream.</param>
	/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
	/// <returns>
	/// The total number of bytes read into the buffer. This can be less than the number of bytes
	/// requested if that many bytes are not currently available, or zero (0) if the end of the stream
	/// has been reached.
	/// </returns>

	public override int Read(byte[] buffer, int offset, int count) {
		// ReadByte reads ahead, so the wrapped stream may sit past the logical position. For
		// example, with 4096 bytes buffered from position 0 and 10 consumed, the wrapped stream is
		// at 4096. It is moved back to 10 so the 4086 unconsumed bytes are not skipped.
		// A stream that cannot seek gives the bytes read ahead first.
		if (stream.CanSeek)
			stream.Position = position;
		else if (bufferPosition < bufferLength) {
			int buffered = Math.Min(count, bufferLength - bufferPosition);
			Array.Copy(this.buffer, bufferPosition, buffer, offset, buffered);
			bufferPosition += buffered;
			position += buffered;
			return buffered;
		}
		int bytesRead = stream.Read(buffer, offset, count);
		// When seekable, drops the read-ahead buffer, which no longer matches the wrapped stream,
		// and resyncs position.
		ResetBuffer();
		return bytesRead;
	}

	/// <summary>
	/// When overridden in a derived class, sets the position within the current stream.
	/// </summary>
	/// <param name="offset">A byte offset relative to the <paramref name="origin" /> parameter.</param>
	/// <param name="origin">A value of type <see cref="T:System.IO.SeekOrigin" />
	/// indicating the reference point used to obtain the new position.</param>
	/// <returns>The new position within the current stream.</returns>

	public override long Seek(long offset, SeekOrigin origin) {
		// Same realignment as Read, so a Current-relative offset counts from the logical position.
		if (stream.CanSeek)
			stream.Position = position;
		long newPosition = stream.Seek(offset, origin);
		ResetBuffer();
		return newPosition;
	}

	/// <summary>
	/// When overridden in a derived class, sets the length of the current stream.
	/// </summary>
	/// <param name="value">The desired length of the current stream in bytes.</param>

	public override void SetLength(long value) {
		// Same realignment, so the buffered read-ahead does not shift where the wrapped stream
		// stands.
		if (stream.CanSeek)
			stream.Position = position;
		stream.SetLength(value);
		ResetBuffer();
	}

	/// <summary>
	/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances
	/// the current position within this stream by the number of bytes written.
	/// </summary>
	/// <param name="buffer">An array of bytes. This method copies <paramref name="count" /> bytes from
	/// <paramref name="buffer" /> to the current stream.</param>
	/// <param name="offset">The zero-based byte offset in <paramref name="buffer" /> at which to begin
	/// copying bytes to the current stream.</param>
	/// <param name="count">The number of bytes to be written to the current stream.</param>

	public override void Write(byte[] buffer, int offset, int count) {
		// Same realignment, so written bytes land at the logical position rather than after the
		// read-ahead.
		if (stream.CanSeek)
			stream.Position = position;
		stream.Write(buffer, offset, count);
		ResetBuffer();
	}
}
