/*
 * Stream helpers for reading whole contents into byte arrays. ToByteArray sizes a buffer to the
 * stream length and fills it through ReadFully, which repeats Read calls until the requested count
 * arrives or the stream ends.
 */
using System;
using System.IO;

static class StreamExtensions {

  public static byte[] ToByteArray(this Stream stream) {
    if (stream == null) {
      throw new ArgumentNullException(StringTable.Get(44462));
    }
    // Seeking is required because the length is needed up front and the position is moved and then
    // restored.
    if (!stream.CanSeek) {
      throw new InvalidOperationException(StringTable.Get(44471));
    }
    long position = stream.Position;
    byte[] buffer = new byte[stream.Length];
    try {
      // The whole stream is read, whatever the caller's position.
      stream.Position = 0;
      stream.ReadFully(buffer, 0, buffer.Length);
    } finally {
      // Restored even if reading throws, so callers see no change in position.
      stream.Position = position;
    }
    return buffer;
  }

  public static int ReadFully(this Stream stream, byte[] buffer, int offset, int count) {
    if (stream == null) {
      throw new ArgumentNullException(StringTable.Get(44430));
    }
    if (buffer == null) {
      throw new ArgumentNullException(StringTable.Get(44439));
    }
    if (offset < 0 || (offset >= buffer.Length && count > 0)) {
      throw new IndexOutOfRangeException(StringTable.Get(44444));
    }
    if (!stream.CanRead) {
      throw new InvalidOperationException(StringTable.Get(44517));
    }
    int total = 0;
    while (count > 0) {
      int read = stream.Read(buffer, offset, count);
      // Read returns zero at end of stream; the loop stops there and the total may then be less
      // than requested.
      if (read == 0) {
        break;
      }

      count -= read;
      offset += read;
      total += read;
    }
    return total;
  }

}
