/*
 * Creates protocol connections by validating arguments and then delegating to
 * ProtocolConnection.Connect, which opens the TCP socket to the given host and port.
 */
using System;

internal sealed class TcpProtocolConnectionFactory : IProtocolConnectionFactory
{
    public IProtocolConnection CreateConnection(string host, int port, AcmeLogger logSource, AccountDatabase certificateSource, Func<bool> isCancelled)
    {
        // These checks repeat those in Connect, so invalid arguments fail here before any socket
        // is opened.
        if (string.IsNullOrEmpty(host))
        {
            throw new ArgumentException(StringTable.Get(2991), StringTable.Get(2995));
        }
        if (logSource == null) throw new ArgumentNullException(StringTable.Get(2321));
        if (certificateSource == null)
        {
            throw new ArgumentNullException(StringTable.Get(4101));
        }

        return ProtocolConnection.Connect(host, port, logSource, certificateSource, isCancelled);
    }
}
