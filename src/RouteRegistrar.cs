/*
 * Writes log entries to a console as colored, aligned text, and prints a table of details once
 * when constructed. The constructor lines up the key/value pairs from BuildDetails and follows
 * them with a blank line. WriteEntry drops entries below database.MinimumLogLevel. It maps the
 * level to a color and a five-character label, builds a header line and an optional indented line
 * of properties, and hands the text to WriteLine. WriteLine serializes console writes through a
 * static lock shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PlatformShared;

internal sealed class RouteRegistrar
    : LoggerBase
{
    private static readonly object s_ConsoleWriteSyncObject = new object();

    private readonly ConsoleBase m_Console;

    public RouteRegistrar(AccountDatabase accountDatabase, ClockBase clock, DeviceInfo deviceInfo, ConsoleBase console)
        : base(accountDatabase, clock, deviceInfo)
    {
        if (console == null)
            throw new ArgumentNullException(nameof(console));

        m_Console = console;

        KeyValuePair<string, string>[] details = BuildDetails();
        // Width is the longest key plus two, for the colon and one space: keys "Host" and "Port"
        // give 6, so "Host:" pads to six columns. LINQ Max throws if BuildDetails returns no
        // pairs.
        int maxLengthOfKey = details.Max(option => option.Key.Length) + 2;

        foreach (var option in details)
        {
            console.WriteValueLine((option.Key + ":").PadRight(maxLengthOfKey) + option.Value);
        }

        console.WriteEmptyLine();
    }

    /// <summary>
    /// Every label is five characters wide so that entry names start in the same column; None and
    /// unmapped levels get five spaces.
    /// </summary>
    private static void GetDisplayInformation(PlatformShared.LogLevel logLevel, out ConsoleColor displayColor, out string displayType)
    {
        switch (logLevel)
        {
            case LogLevel.Trace:
                displayColor = ConsoleColor.Gray;
                displayType = "Trace";
                break;
            case LogLevel.Debug:
                displayColor = ConsoleColor.White;
                displayType = "Debug";
                break;
            case LogLevel.Information:
                displayColor = ConsoleColor.White;
                displayType = "Info ";
                break;
            case LogLevel.Warning:
                displayColor = ConsoleColor.Yellow;
                displayType = "Warn ";
                break;
            case LogLevel.Error:
                displayColor = ConsoleColor.Red;
                displayType = "Error";
                break;
            case LogLevel.Critical:
                displayColor = ConsoleColor.Magenta;
                displayType = "Fatal";
                break;
            case LogLevel.None:
            default:
                displayColor = ConsoleColor.White;
                displayType = "     ";
                break;
        }
    }

    private void WriteLine(ConsoleColor foregroundColor, string message)
    {
        // The color is swapped and restored inside the lock so that concurrent writers cannot
        // interleave colors. The finally block restores it even if WriteValue throws.
        lock (s_ConsoleWriteSyncObject)
        {
            ConsoleColor originalForegroundConsoleColor = m_Console.TextColor;
            try
            {
                m_Console.TextColor = foregroundColor;
                m_Console.WriteValue(message);
            }
            finally
            {
                m_Console.TextColor = originalForegroundConsoleColor;
            }
        }
    }

    internal override void WriteEntry(
        DateTime traceDateTime,
        PlatformShared.LogLevel traceType,
        string name,
        params KeyValuePair<string, string>[] properties)
    {
        // Relies on LogLevel ordering: an entry is skipped when its level is below the configured
        // minimum.
        if (database.MinimumLogLevel > traceType)
            return;

        GetDisplayInformation(traceType, out ConsoleColor displayColor, out string displayType);

        var traceText = new StringBuilder();
        string firstLinePrefix = Channel.PadLeft(3) + " " + FormatTimestamp(traceDateTime) + " " + displayType;
        string leftPaddedFirstLinePrefix = new string(' ', firstLinePrefix.Length);
        traceText.AppendLine(firstLinePrefix + name);

        if (properties?.Length > 0)
        {
            // Properties are joined by four spaces. Newlines inside a value are re-indented by the
            // prefix width so that continuation lines stay aligned; a null value prints as "key=".
            string formattedProperties = string.Join("    ", properties.Select(x => $"{x.Key}={x.Value?.Replace(Environment.NewLine, Environment.NewLine + leftPaddedFirstLinePrefix) }"));
            traceText.AppendLine(leftPaddedFirstLinePrefix + formattedProperties);
        }

        WriteLine(displayColor, traceText.ToString());
    }
}
