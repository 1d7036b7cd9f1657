/*
 * Writes log entries to a file per calendar day as aligned key-value text. WriteEntry drops
 * entries below the database's minimum level, then under a lock calls OpenLogFile, which switches
 * to a new file when the entry's date changes and writes a header built from BuildDetails.
 * FormatEntry then renders the message, timestamp, channel and level, followed by an optional
 * indented properties block. The writer and stream are shared state guarded by syncRoot and
 * released through Dispose.
 */
using PlatformShared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class ApplicationHooks : LoggerBase, IDisposable
{
	/// <summary>
	/// Empty and single-line values are returned unchanged. A multi-line value becomes a separator
	/// line followed by each of its lines indented by indent + 2 spaces, so indent 4 gives six
	/// spaces. TrimEnd drops the final newline so the caller controls line endings.
	/// </summary>
	private static string FormatValue(string value, int indent)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}
		if (!value.Contains(Environment.NewLine))
		{
			return value;
		}
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendLine(StringTable.Get(43418));
		string padding = new string(' ', indent + 2);
		string[] lines = value.Split(Environment.NewLine, StringSplitOptions.None);
		foreach (string line in lines)
		{
			stringBuilder.AppendLine(padding + line);
		}
		return stringBuilder.ToString().TrimEnd();
	}

	private static string FormatPairs(KeyValuePair<string, string>[] pairs, int indent, EntryPart part)
	{
		if (pairs == null || pairs.Length == 0)
		{
			return "";
		}
		// Width is the longest key plus two. With keys of length 7 and 5 the width is 9, so every
		// value starts in the same column.
		int keyWidth = pairs.Max(pair => pair.Key.Length) + 2;
		StringBuilder stringBuilder = new StringBuilder();
		string firstPrefix = new string(' ', indent);
		string nextPrefix = new string(' ', indent);
		int valueIndent;
		// Entry uses one prefix for the first pair and another for the rest, Properties uses the
		// same prefix for all pairs, and Header adds no prefix and indents multi-line values by
		// indent only.
		switch (part)
		{
		case EntryPart.Entry:
			firstPrefix = firstPrefix + StringTable.Get(43420);
			nextPrefix += StringTable.Get(43491);
			valueIndent = indent + 4;
			break;
		case EntryPart.Properties:
			firstPrefix += StringTable.Get(43420);
			nextPrefix += StringTable.Get(43420);
			valueIndent = indent + 4;
			break;
		default:
			valueIndent = indent;
			break;
		}
		bool isFirst = true;
		for (int i = 0; i < pairs.Length; i++)
		{
			KeyValuePair<string, string> keyValuePair = pairs[i];
			string prefix = (isFirst ? firstPrefix : nextPrefix);
			stringBuilder.AppendLine(prefix + (keyValuePair.Key + StringTable.Get(43494)).PadRight(keyWidth) + FormatValue(keyValuePair.Value, valueIndent));
			if (isFirst)
			{
				isFirst = false;
			}
		}
		return stringBuilder.ToString().TrimEnd();
	}

	private string FormatEntry(DateTime time, LogLevel level, string message, KeyValuePair<string, string>[] properties)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendLine(FormatPairs(new KeyValuePair<string, string>[]
		{
			PairFactory.Create(StringTable.Get(43499), message),
			PairFactory.Create(StringTable.Get(43507), FormatTimestamp(time)),
			PairFactory.Create(StringTable.Get(43510), Channel),
			PairFactory.Create(StringTable.Get(43519), level.ToString())
		}, 0, EntryPart.Entry));
		// The properties heading and block are written only when at least one property was passed.
		if (properties != null && properties.Length != 0)
		{
			stringBuilder.AppendLine(StringTable.Get(43465));
			stringBuilder.AppendLine(FormatPairs(properties, 4, EntryPart.Properties));
		}
		return stringBuilder.ToString();
	}

	private readonly IFileSystem fileSystem;

	private readonly AppPathsBase paths;

	private readonly object syncRoot = new object();

	private DateTime currentDate;

	private StreamWriter writer;

	private Stream stream;

	private bool disposed;

	public ApplicationHooks(AccountDatabase database, IFileSystem fileSystem, AppPathsBase paths, ClockBase clock, DeviceInfo device)
		: base(database, clock, device)
	{
		this.fileSystem = fileSystem ?? throw new ArgumentNullException(StringTable.Get(43481));
		this.paths = paths ?? throw new ArgumentNullException(StringTable.Get(43042));
		OpenLogFile(clock.LocalNow);
	}

	private void WriteHeader()
	{
		writer.WriteLine(FormatPairs(BuildDetails(), 0, EntryPart.Header));
		writer.WriteLine(StringTable.Get(43053));
		writer.Flush();
	}

	private void OpenLogFile(DateTime time)
	{
		DateTime date = time.Date;
		// A null writer makes the first call open a file even when the date already matches.
		if (currentDate != date || writer == null)
		{
			writer?.Dispose();
			stream?.Dispose();
			currentDate = date;
			string fileName = time.ToString(StringTable.Get(43065), CultureInfo.InvariantCulture) + StringTable.Get(43017);
			string directory = paths.LogDirectory;
			if (!fileSystem.DirectoryExists(directory))
			{
				fileSystem.CreateDirectory(directory);
			}
			string filePath = fileSystem.CombinePath(new string[] { directory, fileName });
			stream = fileSystem.OpenAppendStream(filePath);
			// leaveOpen keeps the stream alive when the writer is disposed, so both are disposed
			// separately here and in Dispose.
			writer = new StreamWriter(stream, Encoding.UTF8, 4096, leaveOpen: true);
			WriteHeader();
		}
	}

	internal override void WriteEntry(DateTime time, LogLevel level, string message, params KeyValuePair<string, string>[] properties)
	{
		// The level check runs before the lock, so filtered calls never block on file work.
		if (database.MinimumLogLevel > level)
		{
			return;
		}
		lock (syncRoot)
		{
			OpenLogFile(time);
			writer.Write(FormatEntry(time, level, message, properties));
			writer.Flush();
			stream.SetLength(stream.Length);
		}
	}

	/// <summary>
	/// The disposed flag turns repeat calls into no-ops. On the finalizer path, disposing is false
	/// and the writer and stream are not touched.
	/// </summary>
	protected void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				writer?.Dispose();
				writer = null;
				stream?.Dispose();
				stream = null;
			}
			disposed = true;
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	~ApplicationHooks()
	{
		Dispose(disposing: false);
	}

	/// <summary>
	/// Close is the same as Dispose.
	/// </summary>
	public void Close()
	{
		Dispose();
	}

	private enum EntryPart
	{
		Header = 0,
		Entry = 1,
		Properties = 2
	}
}
