/*
 * Lets a mailbox fetch its stored mail over POP3. SecondServer supplies the default ports and
 * makes one Pop3Session for each connection. The session has two states, chosen by whether keys is
 * null. Before login it takes only CAPA, STLS, USER, PASS, NOOP and QUIT; after a successful PASS
 * it serves the message list fixed at login. Messages are numbered from 1 in the order ListKeys
 * returned them. DELE only marks a number, and the marked mails are removed from the store at
 * QUIT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// POP3 out: a mailbox, named by its ID and opened with its password, fetches its stored mail.
/// </summary>
internal sealed class SecondServer : ServerConfigBase<SecondServer>, ISecondServer
{
    public SecondServer(ConnectionOptions options, AcmeLogger logger, AccountDatabase accounts, HostResolver resolver, ClockBase clock)
        : base(options, logger, accounts, resolver, clock)
    {
    }

    /// <summary>
    /// Port 110 takes plain connections that STLS upgrades and 995 takes TLS from the start. No
    /// unencrypted port is set by default.
    /// </summary>
    protected override int DefaultStartTlsPort => 110;

    protected override int DefaultImplicitTlsPort => 995;

    protected override int? DefaultUnencryptedPort => null;

    public override string ProtocolName => StringTable.Get(44497);

    internal override GatewayClientBase<SecondServer> CreateSession(IProtocolConnection request)
        => new Pop3Session(this, request, Options, Logger, Accounts, Resolver, Clock);
}

/// <summary>
/// One POP3 dialogue: CAPA, STLS, USER/PASS, then STAT, LIST, UIDL, RETR, DELE, RSET, NOOP and
/// QUIT, which removes the mails marked deleted.
/// </summary>
internal sealed class Pop3Session : GatewayClientBase<SecondServer>
{
    private string mailboxId;
    /// <summary>
    /// Holds the mailbox password after login, because it is needed to open each stored mail. It is
    /// wiped on dispose.
    /// </summary>
    private byte[] password;
    private List<string> keys;
    private List<int> sizes;
    /// <summary>
    /// Holds the numbers marked by DELE. They are hidden from STAT, LIST and UIDL, refused by RETR
    /// and DELE, and removed from the store at QUIT.
    /// </summary>
    private readonly HashSet<int> deleted = new HashSet<int>();

    public Pop3Session(SecondServer context, IProtocolConnection connection, ConnectionOptions options, AcmeLogger logger, AccountDatabase accounts, HostResolver resolver, ClockBase clock)
        : base(context, connection, options, logger, accounts, resolver, clock)
    {
    }

    internal override void Initialize()
    {
        Stream = Connection;
        bool tlsRequired = Context.StartConnection(Stream);

        Stream.WriteLine("+OK POP3 server ready");
        while (true)
        {
            SplitCommand(Stream.ReadLine(), out string command, out string argument);
            // keys is set only by a successful login, so it selects which command set applies.
            if (keys == null)
            {
                switch (command)
                {
                    case "CAPA":
                        Stream.WriteLine("+OK Capability list follows");
                        Stream.WriteLine("USER");
                        Stream.WriteLine("UIDL");
                        if (!Stream.IsSecured)
                        {
                            Stream.WriteLine("STLS");
                        }
                        Stream.WriteLine(".");
                        break;
                    case "STLS":
                        if (Stream.IsSecured)
                        {
                            Stream.WriteLine("-ERR TLS already active");
                            break;
                        }
                        Stream.WriteLine("+OK Begin TLS negotiation");
                        Stream.StartTlsServerDefault();
                        // The mailbox named before the upgrade is forgotten, so USER must be sent
                        // again over TLS.
                        mailboxId = null;
                        break;
                    case "USER":
                        if (tlsRequired && !Stream.IsSecured)
                        {
                            Stream.WriteLine("-ERR Encryption required");
                            break;
                        }
                        mailboxId = argument;
                        Stream.WriteLine("+OK");
                        break;
                    case "PASS":
                        Login(argument);
                        break;
                    case "NOOP":
                        Stream.WriteLine("+OK");
                        break;
                    case "QUIT":
                        Stream.WriteLine("+OK Bye");
                        return;
                    default:
                        Stream.WriteLine("-ERR Command not valid before login");
                        break;
                }
                continue;
            }

            switch (command)
            {
                case "STAT":
                    // Counts the unmarked messages and sums their sizes. With sizes 100, 250 and
                    // 40 and message 2 marked, the reply is +OK 2 140.
                    var kept = Enumerable.Range(1, keys.Count).Where(n => !deleted.Contains(n)).ToList();
                    Stream.WriteLine($"+OK {kept.Count} {kept.Sum(n => sizes[n - 1])}");
                    break;
                case "LIST":
                case "UIDL":
                    ListMessages(command, argument);
                    break;
                case "RETR":
                    if (TryGetMessage(argument, out int number))
                    {
                        Stream.WriteLine($"+OK {sizes[number - 1]} octets");
                        foreach (string line in ReadMessage(keys[number - 1]))
                        {
                            // A line starting with a dot gets a second dot, so the client can tell
                            // it from the final single dot.
                            Stream.WriteLine(line.StartsWith(".") ? "." + line : line);
                        }
                        Stream.WriteLine(".");
                    }
                    break;
                case "DELE":
                    if (TryGetMessage(argument, out number))
                    {
                        deleted.Add(number);
                        Stream.WriteLine($"+OK Message {number} deleted");
                    }
                    break;
                case "RSET":
                    deleted.Clear();
                    Stream.WriteLine("+OK");
                    break;
                case "NOOP":
                    Stream.WriteLine("+OK");
                    break;
                case "QUIT":
                    // Deletion happens only here, so a session that ends in any other way keeps
                    // all its mail.
                    foreach (int n in deleted)
                    {
                        Options.DeleteKey(mailboxId, keys[n - 1]);
                    }
                    Stream.WriteLine("+OK Bye");
                    return;
                default:
                    Stream.WriteLine("-ERR Command unrecognized");
                    break;
            }
        }
    }

    /// <summary>
    /// Needs a mailbox from USER and checks the password bytes against that mailbox's key. On
    /// failure the bytes are wiped and USER must be given again.
    /// </summary>
    private void Login(string argument)
    {
        if (mailboxId == null)
        {
            Stream.WriteLine("-ERR USER first");
            return;
        }
        byte[] candidate = Encoding.UTF8.GetBytes(argument);
        if (Accounts.GetUserMailbox(mailboxId) == null || !Accounts.GetMailboxKeyVerified(mailboxId, candidate))
        {
            ByteArrayStreamExtensions.ClearBytes(candidate);
            mailboxId = null;
            Stream.WriteLine("-ERR [AUTH] Invalid mailbox or password");
            return;
        }
        password = candidate;
        // The list of mails is taken once here, so mail stored later stays unseen until the next
        // login.
        keys = Options.ListKeys(mailboxId).ToList();
        // A message's size is counted as sent: each line and its CRLF.
        sizes = keys.Select(key => ReadMessage(key).Sum(line => TextEncoding.GetByteCount(line) + 2)).ToList();
        LoggerExtensions.LogInformation(Logger, "POP3 mailbox opened", PairFactory.Create("Mailbox", mailboxId));
        Stream.WriteLine($"+OK {keys.Count} messages");
    }

    /// <summary>
    /// Decrypts a whole stored mail into lines. RETR uses it, and so does Login to count each
    /// mail's size, which means every mail is read once at login.
    /// </summary>
    private List<string> ReadMessage(string key)
    {
        var lines = new List<string>();
        using (var reader = Options.OpenReader(mailboxId, key, password))
        {
            while (!reader.IsAtEnd)
            {
                lines.Add(reader.ReadLine());
            }
        }
        return lines;
    }

    private void ListMessages(string command, string argument)
    {
        // LIST describes a message by its size in octets and UIDL by its store key.
        Func<int, string> describe = n => command == "LIST" ? sizes[n - 1].ToString() : keys[n - 1];
        // With an argument, only that message is described on one +OK line. Without one, a
        // multi-line list of the unmarked messages follows, ending with a dot.
        if (argument.Length > 0)
        {
            if (TryGetMessage(argument, out int number))
            {
                Stream.WriteLine($"+OK {number} {describe(number)}");
            }
            return;
        }
        Stream.WriteLine("+OK");
        for (int n = 1; n <= keys.Count; n++)
        {
            if (!deleted.Contains(n))
            {
                Stream.WriteLine($"{n} {describe(n)}");
            }
        }
        Stream.WriteLine(".");
    }

    private bool TryGetMessage(string argument, out int number)
    {
        // Valid numbers run from 1 to the count taken at login, excluding marked ones. The error
        // is written here, so callers only need to return.
        if (!int.TryParse(argument, out number) || number < 1 || number > keys.Count || deleted.Contains(number))
        {
            Stream.WriteLine("-ERR No such message");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Wipes the kept password, then releases the connection that Stream also refers to.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (password != null)
            {
                ByteArrayStreamExtensions.ClearBytes(password);
            }
            Connection?.Dispose();
            Connection = null;
            Stream = null;
        }
    }
}
