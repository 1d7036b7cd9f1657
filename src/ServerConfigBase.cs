/*
 * Holds the listening ports of one protocol server and runs each accepted connection through a
 * session. The constructor takes the STARTTLS, implicit TLS and optional unencrypted ports from
 * the account database's per-protocol settings, or from the subclass defaults when none are
 * stored. ToDefaultPort maps a configured port back to its default role. StartConnection uses that
 * role to decide whether to begin TLS and whether the connection must be secured. ProcessRequest
 * builds a session through the subclass's CreateSession and counts it as in flight while
 * Initialize runs.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

#endregion

#nullable disable

internal abstract class ServerConfigBase<TContext>
    where TContext : HostContext
{
    #region private variables

    protected readonly int StartTlsPort;
    protected readonly int ImplicitTlsPort;
    protected readonly int UnencryptedPort;

    protected readonly ConnectionOptions Options;
    protected readonly AcmeLogger Logger;

    protected readonly HostResolver Resolver;
    protected readonly ClockBase Clock;

    protected readonly AccountDatabase Accounts;

    /// <summary>
    /// Changed only through Interlocked in ProcessRequest, so concurrent connections on different
    /// threads keep an exact count.
    /// </summary>
    protected int InFlightCount;
    /// <summary>
    /// Volatile, so a MarkDisposed call on one thread is seen by IsDisposed readers on other
    /// threads; nothing in this class acts on it.
    /// </summary>
    private volatile bool isDisposed;

    #endregion

    #region properties

    /// <summary>
    /// Domyślny port trybu explicit STARTTLS.
    /// </summary>
    protected abstract int DefaultStartTlsPort { get; }

    /// <summary>
    /// Domyślny port trybu implicit.
    /// Połączenie od strony klienta jest realizowane natychmiast w trybie protokołu SSL/TLS.
    /// </summary>
    protected abstract int DefaultImplicitTlsPort { get; }

    /// <summary>
    /// Domyślny port trybu niezaszyfrowanego.
    /// Połączenie od strony klienta jest realizowane bez szyfrowania.
    /// </summary>
    protected abstract int? DefaultUnencryptedPort { get; }

    protected bool SupportsUnencrypted => DefaultUnencryptedPort.HasValue;

    public int ActiveRequests => InFlightCount;
    public bool IsDisposed => isDisposed;

    /// <summary>
    /// Nazwa protokołu.
    /// </summary>
    public abstract string ProtocolName { get; }

    #endregion


    public ServerConfigBase(ConnectionOptions options,
                            AcmeLogger logger,
                            AccountDatabase accounts,
                            HostResolver resolver,
                            ClockBase clock)
    {
        if (options == null)
            throw new ArgumentNullException(nameof(options));
        if (logger == null)
            throw new ArgumentNullException(nameof(logger));
        if (accounts == null)
            throw new ArgumentNullException(nameof(accounts));
        if (resolver == null)
            throw new ArgumentNullException(nameof(resolver));
        if (clock == null)
            throw new ArgumentNullException(nameof(clock));

        Options = options;
        Logger = logger;

        Resolver = resolver;
        Clock = clock;

        Accounts = accounts;

        // Stored settings, when present, replace all three ports. Their unencrypted value must be
        // absent when the protocol has no unencrypted port and present when it has one, otherwise
        // construction throws.
        PortSettings settings = accounts.GetPortConfigurationValue(ProtocolName);

        if (settings == null)
        {
            StartTlsPort = DefaultStartTlsPort;
            ImplicitTlsPort = DefaultImplicitTlsPort;

            // When the protocol has no unencrypted port, UnencryptedPort stays 0; ToDefaultPort
            // guards that case with DefaultUnencryptedPort.HasValue.
            if (SupportsUnencrypted)
                UnencryptedPort = DefaultUnencryptedPort.Value;
        }
        else
        {
            if (!SupportsUnencrypted)
            {
                if (settings.Unencrypted.HasValue)
                    throw new StreamException($"Nie można nadpisać portu unencrypted gniazdka protokołu „{ProtocolName}” poprzez konfigurację (nie obsługiwane).");
            }
            else
            {
                if (!settings.Unencrypted.HasValue)
                    throw new StreamException($"Nie można nadpisać portu unencrypted gniazdka protokołu „{ProtocolName}” poprzez konfigurację (wymagane).");
            }

            StartTlsPort = settings.StartTLS;
            ImplicitTlsPort = settings.ImplicitTLS;
            UnencryptedPort = settings.Unencrypted.GetValueOrDefault();
        }
    }


    /// <summary>
    /// Roles are tried in the order STARTTLS, implicit, unencrypted, so if settings give two roles
    /// the same port the earlier role wins. For example, StartTLS 2525 and ImplicitTLS 2525 map
    /// 2525 to DefaultStartTlsPort. Any unmatched port throws.
    /// </summary>
    protected int ToDefaultPort(int port)
    {
        if (port == StartTlsPort)
            return DefaultStartTlsPort;

        if (port == ImplicitTlsPort)
            return DefaultImplicitTlsPort;

        if (port == UnencryptedPort && DefaultUnencryptedPort.HasValue)
            return DefaultUnencryptedPort.Value;

        throw new Exception($"Nieznana częściowa wartość boolowska \"{port}\" protokołu „{ProtocolName}”.");
    }


    /// <summary>
    /// Starts TLS at once on a connection to the implicit TLS port, and tells whether the connection
    /// must be secured before it may authenticate (every port but the unencrypted one).
    /// </summary>
    internal bool StartConnection(IProtocolConnection connection)
    {
        // A connection without a local port is looked up as 0, which throws unless some role was
        // configured as port 0.
        int defaultPort = ToDefaultPort(connection.LocalPort ?? 0);
        if (defaultPort == DefaultImplicitTlsPort)
            connection.StartTlsServerDefault();

        // With no unencrypted port the default is null, so this is true and every connection must
        // be secured.
        return defaultPort != DefaultUnencryptedPort;
    }

    public IEnumerable<int> GetPorts()
    {
        yield return StartTlsPort;
        yield return ImplicitTlsPort;
        if (SupportsUnencrypted)
            yield return UnencryptedPort;
    }

    /// <summary>
    /// Zwraca informację, że serwis TCP/IP otworzył połączenie w tym porcie.
    /// </summary>
    public void ProcessRequest(IProtocolConnection request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // CreateSession runs before the increment, so a failure there is never counted. The
        // session is disposed after the decrement, even when Initialize throws.
        using (GatewayClientBase<TContext> session = CreateSession(request))
        {
            Interlocked.Increment(ref InFlightCount);
            try
            {
                session.Initialize();
            }
            finally
            {
                Interlocked.Decrement(ref InFlightCount);
            }
        }
    }

    /// <summary>
    /// Zwraca informację, że serwis zatrzymał swoje działania.
    /// </summary>
    public void MarkDisposed()
    {
        isDisposed = true;
    }

    internal abstract GatewayClientBase<TContext> CreateSession(
        IProtocolConnection request);
}
