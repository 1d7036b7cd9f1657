/*
 * Wraps one TCP connection as a line-oriented text channel that can be upgraded in place to TLS,
 * either as client or as server. Reads go through a lazily built LineReader over the current
 * stream, wrapped in a CancellableStream that receives the cancellation callback. Writes go
 * straight to the stream, either one line at a time or batched in a StringBuilder. Both TLS
 * upgrades replace _stream with an SslStream over the previous stream and drop the reader, so all
 * later traffic passes through TLS.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal sealed class ProtocolConnection : IProtocolConnection, ILineChannel, IDisposable, ITlsChannel
{
    /// <summary>
    /// TlsDescription shows a fixed table string instead of the enum name when the reported key
    /// exchange equals this value.
    /// </summary>
    private const ExchangeAlgorithmType EcdhEphemeral = (ExchangeAlgorithmType)44550;

    private readonly Encoding _encoding;

    private readonly AcmeLogger _logSource;

    private readonly AccountDatabase _certificateSource;

    private readonly Func<bool> _isCancelled;

    /// <summary>
    /// Only Connect sets this, and the constructor leaves it null. StartTlsClient passes it as the
    /// server name to authenticate against.
    /// </summary>
    private string _host;

    private int _port;

    private TcpClient _client;

    private System.IO.Stream _stream;

    private LineReader _reader;

    private StringBuilder _buffer;

    private bool _isSecured;

    /// <summary>
    /// The constructor rejects a null client, logger or certificate source, but does not check
    /// isCancelled. It disables Nagle's algorithm so short command lines go out without delay.
    /// </summary>
    public ProtocolConnection(TcpClient client, AcmeLogger logSource, AccountDatabase certificateSource, Func<bool> isCancelled)
    {
        if (client == null)
        {
            throw new ArgumentNullException(StringTable.Get(2328));
        }
        if (logSource == null) throw new ArgumentNullException(StringTable.Get(2321));
        if (certificateSource == null)
        {
            throw new ArgumentNullException(StringTable.Get(4101));
        }
        _logSource = logSource;
        _certificateSource = certificateSource;
        _isCancelled = isCancelled;
        _encoding = EncodingFactory.CreateWindows1252();
        _client = client;
        _client.NoDelay = true;
        _stream = _client.GetStream();
    }

    /// <summary>
    /// Opens the TCP connection synchronously before building the instance. Any connection failure
    /// propagates from TcpClient.Connect.
    /// </summary>
    public static ProtocolConnection Connect(string host, int port, AcmeLogger logSource, AccountDatabase certificateSource, Func<bool> isCancelled)
    {
        if (string.IsNullOrEmpty(host))
        {
            throw new ArgumentException(StringTable.Get(2349), StringTable.Get(2358));
        }
        if (logSource == null) throw new ArgumentNullException(StringTable.Get(2321));
        if (certificateSource == null)
        {
            throw new ArgumentNullException(StringTable.Get(4101));
        }
        var client = new TcpClient();
        client.Connect(host, port);
        return new ProtocolConnection(client, logSource, certificateSource, isCancelled) { _host = host, _port = port };
    }

    public void Dispose()
    {
        // If disposal throws, the exception is logged and the fields are still cleared, so the
        // instance ends with no stream or client either way.
        try
        {
            _reader = null;

            _stream?.Dispose();
            _stream = null;

            _client?.Dispose();
            _client = null;
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogException(_logSource, StringTable.Get(2353), ex);

            _reader = null;
            _stream = null;
            _client = null;
        }
    }

    public bool TraceTraffic
    {
        set { }
        get { return false; }
    }

    public string ReadLine()
    {
        string line = Reader.ReadLine();
        if (TraceTraffic)
        {
            LoggerExtensions.LogDebug(_logSource, StringTable.Get(2395) + line);
        }
        return line;
    }

    /// <summary>
    /// Reads a block of bytes through the same reader as ReadLine, such as a BDAT chunk.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
        return Reader.ReadBytes(count);
    }

    /// <summary>
    /// The reader binds to whichever stream is current when it is first used. Both TLS upgrades
    /// null it, so the next read builds a new reader over the SslStream instead of the raw socket.
    /// </summary>
    private LineReader Reader => _reader ?? (_reader = new LineReader(new CancellableStream(_stream, _isCancelled), _encoding));

    private void WriteRaw(string text)
    {
        if (TraceTraffic)
        {
            LoggerExtensions.LogDebug(_logSource, StringTable.Get(2384) + text);
        }

        var bytes = _encoding.GetBytes(text);
        _stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// This writes immediately and bypasses _buffer. Any text still held by AppendToBuffer goes out
    /// after this line unless FlushBuffer runs first.
    /// </summary>
    public void WriteLine(string line)
    {
        if (TraceTraffic)
        {
            LoggerExtensions.LogDebug(_logSource, StringTable.Get(2408) + line);
        }

        var bytes = _encoding.GetBytes(line + StringTable.Get(7728));
        _stream.Write(bytes, 0, bytes.Length);
    }

    public void AppendToBuffer(string line)
    {
        if (TraceTraffic)
        {
            LoggerExtensions.LogDebug(_logSource, StringTable.Get(2428) + line);
        }

        if (_buffer == null)
        {
            _buffer = new StringBuilder();
        }

        _buffer.Append(line);
        _buffer.Append(StringTable.Get(7728));

        // The threshold counts characters. For example, if each line plus its terminator is 1024
        // characters, the fourth append reaches 4096 and sends all four lines in one write. Below
        // the threshold, text stays buffered until FlushBuffer is called.
        if (_buffer.Length >= 4096)
        {
            FlushBuffer();
        }
    }

    public void FlushBuffer()
    {
        if (TraceTraffic)
        {
            LoggerExtensions.LogDebug(_logSource, StringTable.Get(2696));
        }

        // A null or empty buffer writes nothing. Setting Length to 0 keeps the builder's capacity
        // for the next batch.
        if (_buffer != null && _buffer.Length > 0)
        {
            WriteRaw(_buffer.ToString());
            _buffer.Length = 0;
        }
    }

    public void StartTlsClient()
    {
        LoggerExtensions.LogInformation(_logSource, StringTable.Get(2713));

        _reader = null;

        // Push down on System.Net.Security.SslStream
        _stream = new SslStream(_stream, false, ValidateServerCertificate);

        ((SslStream)_stream).AuthenticateAsClient(_host, new X509CertificateCollection(), TlsSettings.EnabledProtocols, false);
        IsSecured = true;
    }

    /// <summary>
    /// The server certificate is accepted only when the platform reports no chain, name or
    /// availability errors.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Logs the certificate's subject, expiry, default SHA-1 hash and SHA-256 hash before the
    /// handshake. The client is not asked for a certificate, and revocation is not checked.
    /// </summary>
    private void StartTlsServer(X509Certificate certificate)
    {
        LoggerExtensions.LogInformation(_logSource, StringTable.Get(2742), PairFactory.Create(StringTable.Get(2771), certificate.Subject), PairFactory.Create(StringTable.Get(2815), certificate.GetExpirationDateString()), PairFactory.Create(StringTable.Get(2563), certificate.GetCertHashString()), PairFactory.Create(StringTable.Get(2597), certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256)));

        _reader = null;

        _stream = new SslStream(_stream, false);
        ((SslStream)_stream).AuthenticateAsServer(certificate, false, TlsSettings.EnabledProtocols, false);

        IsSecured = true;
    }

    public void StartTlsServerDefault()
    {
        StartTlsServer(_certificateSource.GetCertificate());
    }

    /// <summary>
    /// Any exception, such as one from a disposed client, yields null. A null also results when the
    /// endpoint is not an IPEndPoint. LocalAddress and LocalPort follow the same pattern.
    /// </summary>
    public IPAddress RemoteAddress
    {
        get
        {
            try
            {
                return (_client.Client.RemoteEndPoint as IPEndPoint)?.Address;
            }
            catch
            {
                return null;
            }
        }
    }

    public IPAddress LocalAddress
    {
        get
        {
            try
            {
                return (_client.Client.LocalEndPoint as IPEndPoint)?.Address;
            }
            catch
            {
                return null;
            }
        }
    }

    public int? LocalPort
    {
        get
        {
            try
            {
                return (_client.Client.LocalEndPoint as IPEndPoint)?.Port;
            }
            catch
            {
                return null;
            }
        }
    }

    public string RemoteEndPointText
    {
        get
        {
            try
            {
                return _client.Client.RemoteEndPoint.ToString();
            }
            catch
            {
                return StringTable.Get(3077);
            }
        }
    }

    public bool IsSecured
    {
        get => _isSecured;
        private set => _isSecured = value;
    }

    /// <summary>
    /// Returns null before a TLS upgrade. Protocols other than TLS 1.0, 1.1 and 1.2 give an empty
    /// protocol name. The result combines protocol, key exchange, its strength, cipher and hash
    /// algorithm.
    /// </summary>
    public string TlsDescription
    {
        get
        {
            var sslStream = _stream as SslStream;

            if (sslStream != null)
            {
                string protocol;
                switch (sslStream.SslProtocol)
                {
                    case SslProtocols.Tls:
                        protocol = StringTable.Get(2629);
                        break;
                    case SslProtocols.Tls11:
                        protocol = StringTable.Get(2624);
                        break;
                    case SslProtocols.Tls12:
                        protocol = StringTable.Get(2649);
                        break;
                    default:
                        protocol = "";
                        break;
                }

                var keyExchange = sslStream.KeyExchangeAlgorithm != EcdhEphemeral ? sslStream.KeyExchangeAlgorithm.ToString() : StringTable.Get(2642);

                return string.Format(StringTable.Get(2668), protocol, keyExchange, sslStream.KeyExchangeStrength, sslStream.CipherAlgorithm, sslStream.HashAlgorithm);
            }
            else
            {
                return null;
            }
        }
    }
}
