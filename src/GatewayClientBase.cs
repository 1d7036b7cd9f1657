/*
 * Base class for gateway protocol clients working over a host context. The constructor rejects any
 * null dependency and stores each one for subclasses, which supply Initialize and Dispose(bool).
 * Stream stays null until a subclass assigns it, and IsConnected reports only that. Two helpers
 * parse incoming text lines: SplitCommand separates a verb from its argument, and TryParseLine
 * pulls three groups out of a shared pattern.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

internal abstract class GatewayClientBase<TContext> : IDisposable where TContext : HostContext
{
    protected const string HeaderPrefix = "X-RalviRioGateway-";

    /// <summary>
    /// Being static in a generic class, one instance exists per closed TContext type and is shared
    /// by all clients of that type.
    /// </summary>
    private static readonly Regex LinePattern = new Regex(StringTable.Get(47633));

    protected readonly TContext Context;
    protected readonly ConnectionOptions Options;
    protected readonly AcmeLogger Logger;
    protected readonly HostResolver Resolver;
    protected readonly ClockBase Clock;
    protected readonly AccountDatabase Accounts;
    protected IProtocolConnection Connection;
    protected IProtocolConnection Stream;
    /// <summary>
    /// Windows-1252 is a single-byte code page, so each byte maps to at most one character.
    /// </summary>
    protected readonly Encoding TextEncoding = EncodingFactory.CreateWindows1252();

    /// <summary>
    /// Arguments are checked in parameter order, so only the first null one is reported; Stream is
    /// deliberately left unset here.
    /// </summary>
    protected GatewayClientBase(TContext context, IProtocolConnection connection, ConnectionOptions options, AcmeLogger logger, AccountDatabase accounts, HostResolver resolver, ClockBase clock)
    {
        if (context == null)
        {
            throw new ArgumentNullException(StringTable.Get(48070));
        }
        if (connection == null)
        {
            throw new ArgumentNullException(StringTable.Get(48076));
        }
        if (options == null)
        {
            throw new ArgumentNullException(StringTable.Get(48089));
        }
        if (logger == null)
        {
            throw new ArgumentNullException(StringTable.Get(47649));
        }
        if (accounts == null)
        {
            throw new ArgumentNullException(StringTable.Get(47653));
        }
        if (resolver == null)
        {
            throw new ArgumentNullException(StringTable.Get(47667));
        }
        if (clock == null)
        {
            throw new ArgumentNullException(StringTable.Get(47620));
        }

        Context = context;
        Connection = connection;
        Options = options;
        Logger = logger;
        Resolver = resolver;
        Clock = clock;
        Accounts = accounts;
    }

    /// <summary>
    /// Only a non-null Stream counts; holding a Connection alone does not make the client
    /// connected.
    /// </summary>
    protected bool IsConnected => Stream != null;

    internal abstract void Initialize();

    protected abstract void Dispose(bool disposing);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Splits at the first space only: "mail   FROM:&lt;x&gt; " gives command "MAIL" and argument
    /// "FROM:&lt;x&gt; ", with leading spaces dropped and trailing ones kept; with no space,
    /// argument is empty.
    /// </summary>
    protected static void SplitCommand(string line, out string command, out string argument)
    {
        command = line;
        argument = string.Empty;

        int spaceIndex = command.IndexOf(' ');
        if (spaceIndex != -1)
        {
            argument = command.Substring(spaceIndex + 1).TrimStart(' ');
            command = command.Substring(0, spaceIndex);
        }

        // Invariant culture keeps the verb comparison independent of the machine's locale.
        command = command.ToUpperInvariant();
    }

    protected bool TryParseLine(string line, out string first, out string second, out string third)
    {
        Match match = LinePattern.Match(line);
        if (!match.Success)
        {
            first = second = third = null;
            return false;
        }

        // Group 1 is returned untrimmed, while groups 2 and 3 are trimmed; a group that did not
        // take part in the match gives an empty string, not null.
        first = match.Groups[1].ToString();
        second = match.Groups[2].ToString().Trim();
        third = match.Groups[3].ToString().Trim();
        return true;
    }
}
