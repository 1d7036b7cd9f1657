/*
 * Accepts TCP connections and hands each one to the host as a ProtocolConnection on its own
 * thread. Start opens the listener and starts a loop that polls for clients every 50 ms and checks
 * whether the host is disposed. When the host is disposed, the loop calls Stop itself. Stop clears
 * both fields, so IsRunning turns false at once and a later Start opens a new listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Listens on one address and port and gives each accepted connection its own background thread;
/// Start and Stop lock on this so they never overlap; Stop waits for the listen thread after the
/// lock.
/// </summary>
sealed class ChallengeListener : System.IDisposable
{
    readonly HostContext host;
    readonly AcmeLogger logger;
    readonly AccountDatabase accounts;
    readonly IPAddress address;
    readonly int port;

    TcpListener tcpListener;
    Thread listenThread;

    public ChallengeListener(
        HostContext host, 
        AcmeLogger logger, 
        AccountDatabase accounts, 
        IPAddress address, 
        int port)
    {
        // A null dependency or a port that PortValidator rejects throws here, before any socket is
        // opened.
        this.host = host ?? throw new System.ArgumentNullException(StringTable.Get(38848));
        this.logger = logger ?? throw new System.ArgumentNullException(StringTable.Get(38860));
        this.accounts = accounts ?? throw new System.ArgumentNullException(StringTable.Get(38864));
        this.address = address ?? throw new System.ArgumentNullException(StringTable.Get(38878));
        this.port = !PortValidator.IsValidPort(port) 
            ? throw new System.ArgumentOutOfRangeException(StringTable.Get(38444)) 
            : port;
    }

    public void Dispose()
    {
        Stop();
    }
    public void Start()
    {
        lock (this)
        {
            // A repeated Start while running does nothing.
            if (tcpListener != null)
            {
                return;
            }

            tcpListener = new TcpListener(address, port);
            tcpListener.Start();

            // The listener is passed as state, so the loop keeps its own reference after Stop
            // clears the field.
            listenThread = new Thread(ListenLoop) { IsBackground = true,};
            listenThread.Start(tcpListener);
        }
    }
    public void Stop()
    {
        Thread thread;
        lock (this)
        {
            if (tcpListener == null)
            {
                return;
            }

            LoggerExtensions.LogInformation(logger, StringTable.Get(38457), new System.Collections.Generic.KeyValuePair<string, string>[] { PairFactory.Create(StringTable.Get(38410), address.ToString()), PairFactory.Create(StringTable.Get(38418), host.ProtocolName), PairFactory.CreateFromInt(StringTable.Get(38429), port) });
            // After this, the loop's next Pending or AcceptTcpClient call throws, which ends the
            // loop through its catch.
            tcpListener.Stop();

            // Fields are cleared under the lock, so a concurrent Stop returns early and Start can
            // begin again immediately.
            thread = listenThread;
            listenThread = null;
            tcpListener = null;
        }

        // Stop can run on the listen thread itself when the host shuts down, and joining itself
        // would never return. The join waits outside the lock, which that call of Stop takes.
        if (thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    void ListenLoop(object state)
    {
        LoggerExtensions.LogInformation(logger, StringTable.Get(38496), new System.Collections.Generic.KeyValuePair<string, string>[] { PairFactory.Create(StringTable.Get(38517), address.ToString()), PairFactory.Create(StringTable.Get(38525), host.ProtocolName), PairFactory.CreateFromInt(StringTable.Get(38468), port) });
        try
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                if (host.IsDisposed)
                {
                    Stop();
                    return;
                }
                // Polling with Pending instead of blocking in AcceptTcpClient keeps the disposal
                // check running while no client connects.
                if (!listener.Pending())
                {
                    Thread.Sleep(50);
                    continue;
                }

                var client = listener.AcceptTcpClient();
                // An unhandled exception on this thread would end the process, so errors from
                // ProcessRequest are caught and logged here.
                new Thread(delegate ()
                {
                    try
                    {
                        // IsStopRequested gives the connection the same host-disposal check that
                        // the loop uses.
                        host.ProcessRequest(new ProtocolConnection(client, logger, accounts, IsStopRequested));
                    }
                    catch (System.Exception ex)
                    {
                        LoggerExtensions.LogException(logger, StringTable.Get(38569), ex);
                    }
                })
                {
                    IsBackground = true,
                }.Start();
            }
        }
        catch (System.Exception ex)
        {
            // An Interrupted socket error counts as a normal stop and is not logged; every other
            // exception is.
            if (!(ex is SocketException socketEx) || socketEx.ErrorCode != (int)SocketError.Interrupted)
            {
                LoggerExtensions.LogException(logger, StringTable.Get(38475), ex);
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (this)
            {
                return tcpListener != null;
            }
        }
    }

    bool IsStopRequested()
    {
        return host.IsDisposed;
    }
}
