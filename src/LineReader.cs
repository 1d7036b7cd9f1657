using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// A line-based stream reader, which is useful for text-based protocols.
/// </summary>

internal sealed class LineReader {
	private readonly Stream stream;
	private readonly Encoding encoding;
	private readonly List<byte> lineBuffer;
	/// <summary>
	/// Set when a CR ends a line. An LF that arrives next, on this call or the next, is then
	/// dropped, so CRLF yields one line and not an extra empty one.
	/// </summary>
	private bool skipLineFeed;

	/// <summary>
	/// Initializes a new instance of the <see cref="LineReader"/> class.
	/// </summary>
	/// <param name="stream">The stream to read from.</param>
	/// <param name="encoding">The encoding used for converting the bytes into strings.</param>

	public LineReader(Stream stream, Encoding encoding) {
		if (stream == null)
			throw new ArgumentNullException(EncryptedStrings.Get(2497));
		if (encoding == null)
			throw new ArgumentNullException(EncryptedStrings.Get(2555));

		this.stream = stream;
		this.encoding = encoding;
		skipLineFeed = false;
		lineBuffer = new List<byte>(1024);
	}

	/// <summary>
	/// Resets the pending line-feed state of the reader.
	/// </summary>

	public void Reset() {
		skipLineFeed = false;
	}

	/// <summary>
	/// Reads a line from the stream and returns it as a string.
	/// </summary>
	/// <returns>A line read from the stream.</returns>

	public string ReadLine() {
		// Lines end at LF, CR or CRLF. End of stream throws even when a partial line is buffered.
		lineBuffer.Clear();
		for (; ; ) {
			int value = stream.ReadByte();
			if (value == -1)
				throw new IOException(EncryptedStrings.Get(2546));

			if (value == '\n') {
				if (skipLineFeed) {
					skipLineFeed = false;
					continue;
				}

				break;
			}

			if (value == '\r') {
				skipLineFeed = true;
				break;
			}

			lineBuffer.Add((byte) value);
			skipLineFeed = false;
		}

		// The whole line is decoded at once, so multibyte characters are never split.
		return encoding.GetString(lineBuffer.ToArray());
	}
}
