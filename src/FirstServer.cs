/*
 * Receives mail over SMTP. FirstServer supplies the default ports and makes one SmtpSession for
 * each connection, and the session runs its command loop until QUIT. A session keeps the client
 * name, the authenticated user and the current mail's sender, body type, recipients and BDAT
 * chunks in fields. ResetMail clears the mail part after each delivery and on RSET, EHLO, HELO and
 * STARTTLS. Commands must come in order: AUTH before MAIL, MAIL before RCPT, and RCPT before DATA
 * or BDAT. Deliver writes the mail's lines, behind a wrapped Received header, to the store of each
 * recipient mailbox through a writer that it commits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// SMTP in: accepts mail from authenticated system users for the mailboxes named by their IDs.
/// </summary>
internal sealed class FirstServer : ServerConfigBase<FirstServer>, IFirstServer
{
    public FirstServer(ConnectionOptions options, AcmeLogger logger, AccountDatabase accounts, HostResolver resolver, ClockBase clock)
        : base(options, logger, accounts, resolver, clock)
    {
    }

    /// <summary>
    /// These are the usual SMTP ports: 587 for plain connections that STARTTLS upgrades, 465 for
    /// TLS from the first byte, and 25 for unencrypted mail.
    /// </summary>
    protected override int DefaultStartTlsPort => 587;

    protected override int DefaultImplicitTlsPort => 465;

    protected override int? DefaultUnencryptedPort => 25;

    public override string ProtocolName => StringTable.Get(44490);

    /// <summary>
    /// Each connection handed to the host gets its own session, which shares the host's store,
    /// logger, accounts, resolver and clock.
    /// </summary>
    internal override GatewayClientBase<FirstServer> CreateSession(IProtocolConnection request)
        => new SmtpSession(this, request, Options, Logger, Accounts, Resolver, Clock);
}

/// <summary>
/// One SMTP dialogue: EHLO/HELO, STARTTLS, AUTH PLAIN, MAIL, RCPT, DATA or BDAT, RSET, NOOP, QUIT.
/// Each accepted mail is written to the store of every recipient mailbox behind a Received header.
/// </summary>
internal sealed class SmtpSession : GatewayClientBase<FirstServer>
{
    /// <summary>
    /// This is the width passed to TextWrapper.WrapLines when the Received header is folded into
    /// lines.
    /// </summary>
    private const int HeaderWidth = 78;

    private string clientName;
    private AccountRecord user;
    private string sender;
    /// <summary>
    /// Holds the body type named by MAIL. BinaryMime makes DATA refuse the mail, so such a mail can
    /// only arrive by BDAT.
    /// </summary>
    private MailParser.BodyType body;
    private readonly List<string> recipients = new List<string>();
    /// <summary>
    /// Holds the BDAT data gathered so far for the current mail. It stays null until the first
    /// chunk arrives, and while it is null DATA is still allowed.
    /// </summary>
    private MemoryStream chunks;

    public SmtpSession(FirstServer context, IProtocolConnection connection, ConnectionOptions options, AcmeLogger logger, AccountDatabase accounts, HostResolver resolver, ClockBase clock)
        : base(context, connection, options, logger, accounts, resolver, clock)
    {
    }

    internal override void Initialize()
    {
        Stream = Connection;
        // The returned flag marks connections where AUTH is refused until the channel is secured.
        // EHLO and Authenticate both read it.
        bool tlsRequired = Context.StartConnection(Stream);

        Stream.WriteLine($"220 {Accounts.Domain} ESMTP ready");
        while (true)
        {
            SplitCommand(Stream.ReadLine(), out string command, out string argument);
            switch (command)
            {
                case "EHLO":
                    clientName = argument;
                    ResetMail();
                    // Every reply line but the last starts with 250-, and the last starts with 250
                    // and a space. With BinaryMimeSupport on and no TLS yet, the lines are the
                    // domain, 8BITMIME, BINARYMIME, CHUNKING and STARTTLS, plus AUTH PLAIN when
                    // TLS is not required.
                    var lines = new List<string> { Accounts.Domain, "8BITMIME" };
                    if (Accounts.BinaryMimeSupport)
                    {
                        lines.Add("BINARYMIME");
                        lines.Add("CHUNKING");
                    }
                    if (!Stream.IsSecured)
                    {
                        lines.Add("STARTTLS");
                    }
                    // AUTH PLAIN is advertised only where Authenticate would accept it.
                    if (Stream.IsSecured || !tlsRequired)
                    {
                        lines.Add("AUTH PLAIN");
                    }
                    for (int i = 0; i < lines.Count; i++)
                    {
                        Stream.WriteLine((i < lines.Count - 1 ? "250-" : "250 ") + lines[i]);
                    }
                    break;
                case "HELO":
                    clientName = argument;
                    ResetMail();
                    Stream.WriteLine($"250 {Accounts.Domain}");
                    break;
                case "STARTTLS":
                    if (Stream.IsSecured)
                    {
                        Stream.WriteLine("503 5.5.1 TLS already active");
                        break;
                    }
                    Stream.WriteLine("220 2.0.0 Ready to start TLS");
                    Stream.StartTlsServerDefault();
                    // The dialogue starts anew over TLS.
                    clientName = null;
                    // Forgetting the user forces the client to authenticate again over the secured
                    // channel.
                    user = null;
                    ResetMail();
                    break;
                case "AUTH":
                    Authenticate(argument, tlsRequired);
                    break;
                case "MAIL":
                    // Every mail needs an authenticated user, and Deliver logs that user's name.
                    if (user == null)
                    {
                        Stream.WriteLine("530 5.7.0 Authentication required");
                    }
                    else if (sender != null)
                    {
                        Stream.WriteLine("503 5.5.1 Sender already given");
                    }
                    else if (!MailParser.TryParseAddress(argument, out string from))
                    {
                        Stream.WriteLine("501 5.5.4 Syntax: MAIL FROM:<address>");
                    }
                    else
                    {
                        MailParser.TryParseBodyType(argument, out body);
                        if (body == MailParser.BodyType.BinaryMime && !Accounts.BinaryMimeSupport)
                        {
                            Stream.WriteLine("555 5.5.4 BINARYMIME is not supported");
                            break;
                        }
                        sender = from;
                        Stream.WriteLine("250 2.1.0 OK");
                    }
                    break;
                case "RCPT":
                    if (sender == null)
                    {
                        Stream.WriteLine("503 5.5.1 MAIL first");
                    }
                    else if (!MailParser.TryParseAddress(argument, out string to))
                    {
                        Stream.WriteLine("501 5.5.4 Syntax: RCPT TO:<address>");
                    }
                    else
                    {
                        // The local part of the address is the mailbox's ID.
                        string id = to.Split('@')[0];
                        if (Accounts.GetUserMailbox(id) == null)
                        {
                            Stream.WriteLine("550 5.1.1 No such mailbox");
                            break;
                        }
                        recipients.Add(id);
                        Stream.WriteLine("250 2.1.5 OK");
                    }
                    break;
                case "DATA":
                    // A non-null chunks means BDAT has already started this mail, and DATA must
                    // not be mixed into it.
                    if (recipients.Count == 0 || chunks != null)
                    {
                        Stream.WriteLine("503 5.5.1 RCPT first");
                        break;
                    }
                    if (body == MailParser.BodyType.BinaryMime)
                    {
                        Stream.WriteLine("503 5.5.1 BINARYMIME mail must be sent with BDAT");
                        break;
                    }
                    Stream.WriteLine("354 Start mail input; end with <CRLF>.<CRLF>");
                    var message = new List<string>();
                    // Reading stops at a line holding a single dot. A line starting with two dots
                    // loses its first dot, which undoes the client's dot-stuffing, so ..x is
                    // stored as .x.
                    for (string line = Stream.ReadLine(); line != "."; line = Stream.ReadLine())
                    {
                        message.Add(line.StartsWith("..") ? line.Substring(1) : line);
                    }
                    Deliver(message);
                    break;
                case "BDAT":
                    ReceiveChunk(argument);
                    break;
                case "RSET":
                    ResetMail();
                    Stream.WriteLine("250 2.0.0 OK");
                    break;
                case "NOOP":
                    Stream.WriteLine("250 2.0.0 OK");
                    break;
                case "QUIT":
                    Stream.WriteLine("221 2.0.0 Bye");
                    return;
                default:
                    Stream.WriteLine("500 5.5.1 Command unrecognized");
                    break;
            }
        }
    }

    /// <summary>
    /// Accepts one AUTH PLAIN per session. The credentials come either on the command line or,
    /// after an empty 334 challenge, on the next line. Any failure, including bad base64 or the
    /// wrong number of parts, ends in 535.
    /// </summary>
    private void Authenticate(string argument, bool tlsRequired)
    {
        SplitCommand(argument, out string mechanism, out string response);
        if (user != null)
        {
            Stream.WriteLine("503 5.5.1 Already authenticated");
            return;
        }
        if (tlsRequired && !Stream.IsSecured)
        {
            Stream.WriteLine("538 5.7.11 Encryption required");
            return;
        }
        if (mechanism != "PLAIN")
        {
            Stream.WriteLine("504 5.5.4 Unrecognized authentication type");
            return;
        }
        // An empty initial response means the client is waiting for the challenge before it sends
        // its credentials.
        if (response.Length == 0)
        {
            Stream.WriteLine("334 ");
            response = Stream.ReadLine();
        }

        byte[] password = null;
        try
        {
            // authorization identity, NUL, user name, NUL, password
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(response)).Split('\0');
            // Exactly three parts are required. The authorization identity in the first part is
            // not used, and the account is looked up by the user name in the second.
            if (parts.Length == 3)
            {
                var account = Accounts.GetMSAUser(parts[1]);
                password = Encoding.UTF8.GetBytes(parts[2]);
                if (account != null && account.VerifyPassword(password))
                {
                    user = account;
                }
            }
        }
        catch (FormatException)
        {
        }
        finally
        {
            // The password bytes are wiped whether verification succeeded, failed or threw.
            if (password != null)
            {
                ByteArrayStreamExtensions.ClearBytes(password);
            }
        }

        Stream.WriteLine(user != null ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
    }

    /// <summary>
    /// Handles one BDAT chunk by appending its data to chunks. On the chunk marked LAST, everything
    /// gathered is decoded with TextEncoding, split into lines and delivered. For example, BDAT 100
    /// followed by BDAT 20 LAST delivers the 120 bytes as one mail.
    /// </summary>
    private void ReceiveChunk(string argument)
    {
        if (!Accounts.BinaryMimeSupport)
        {
            Stream.WriteLine("502 5.5.1 BDAT is not supported");
            return;
        }
        string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only BDAT size and BDAT size LAST are accepted, with LAST in any letter case. A
        // non-number, a negative size or any other second word is refused before any data is read.
        if (parts.Length == 0 || !int.TryParse(parts[0], out int size) || size < 0 || (parts.Length > 1 && !parts[1].Equals("LAST", StringComparison.OrdinalIgnoreCase)))
        {
            Stream.WriteLine("501 5.5.4 Syntax: BDAT <size> [LAST]");
            return;
        }
        // The chunk is read whatever the state, so that the dialogue stays in step.
        byte[] data = Stream.ReadBytes(size);
        // A chunk that arrives before any recipient is accepted is read and then dropped.
        if (recipients.Count == 0)
        {
            Stream.WriteLine("503 5.5.1 RCPT first");
            return;
        }
        chunks ??= new MemoryStream();
        chunks.Write(data, 0, data.Length);
        // Without LAST, more chunks are expected, so only the received size is acknowledged.
        if (parts.Length == 1)
        {
            Stream.WriteLine($"250 2.0.0 {size} octets received");
            return;
        }
        var reader = new StringReader(TextEncoding.GetString(chunks.ToArray()));
        var message = new List<string>();
        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            message.Add(line);
        }
        Deliver(message);
    }

    private void Deliver(List<string> message)
    {
        // The header names the client from EHLO or HELO, its remote address and this domain. It
        // says ESMTPSA over TLS and ESMTPA otherwise, and ends with the current local time.
        string received = $"Received: from {clientName} ({Stream.RemoteEndPointText}) by {Accounts.Domain} with {(Stream.IsSecured ? "ESMTPSA" : "ESMTPA")}; {TextWrapper.FormatDate(Clock.LocalNowOffset)}";
        foreach (string id in recipients)
        {
            // Each recipient gets its own writer and a full copy of the mail, and Commit is called
            // before the writer is disposed.
            using (var writer = Options.CreateWriter(id))
            {
                foreach (string line in TextWrapper.WrapLines(received, HeaderWidth).Concat(message))
                {
                    writer.WriteLine(line);
                }
                writer.Commit();
            }
        }
        LoggerExtensions.LogInformation(Logger, "SMTP mail accepted", PairFactory.Create("User", user.Name), PairFactory.Create("From", sender), PairFactory.Create("To", string.Join(",", recipients)));
        // Clearing the mail after delivery lets the client start another mail with a new MAIL
        // command in the same session.
        ResetMail();
        Stream.WriteLine("250 2.0.0 OK");
    }

    private void ResetMail()
    {
        sender = null;
        body = MailParser.BodyType.None;
        recipients.Clear();
        chunks = null;
    }

    /// <summary>
    /// Stream and Connection refer to the same object, so both references are cleared once it is
    /// disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Connection?.Dispose();
            Connection = null;
            Stream = null;
        }
    }
}
