/*
 * Builds a throwaway program folder for backend tests. TestPaths places every program file under
 * one root, and TestStore collects a user and any mailboxes in memory until Open writes
 * config.json and users.json and loads them through GatewayConfigStore. Call WithMailbox before
 * Open, since Open serializes the lists as they stand then. Reload rereads the same files.
 * MailStore builds on whatever store Open last assigned to Database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PlatformShared;

/// <summary>The program's files under a temporary folder.</summary>
internal sealed class TestPaths(string root) : AppPathsBase
{
    public string SettingsPath => Path.Combine(root, "appsettings.json");
    public string ConfigPath => Path.Combine(root, "config.json");
    public string UsersPath => Path.Combine(root, "users.json");
    public string LogDirectory => Path.Combine(root, "logs");
    public string DataDirectory => Path.Combine(root, "data");
}

/// <summary>A log sink that keeps what reaches it.</summary>
internal sealed class RecordingSink(AccountDatabase database, ClockBase clock, DeviceInfo device) : LoggerBase(database, clock, device)
{
    public readonly List<(DateTime Time, LogLevel Level, string Message, KeyValuePair<string, string>[] Details)> Entries = new();

    internal override void WriteEntry(DateTime timestamp, LogLevel level, string message, params KeyValuePair<string, string>[] details)
    {
        // Locking here lets log calls from several threads append without corrupting the list.
        lock (Entries)
        {
            Entries.Add((timestamp, level, message, details));
        }
    }
}

/// <summary>
/// Writes a configuration and a users file the way the program keeps them, and opens them through
/// the program's own GatewayConfigStore.
/// </summary>
internal sealed class TestStore : IDisposable
{
    public const string UserName = "admin";
    public const string UserPassword = "admin:password";

    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no dashes) gives each instance its own folder, so
    /// tests never share files.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
    public readonly FileSystemService FileSystem = new FileSystemService();
    public readonly ClockService Clock = new ClockService();
    public readonly TestPaths Paths;
    public readonly Dictionary<string, byte[]> MailboxKeys = new();
    public GatewayConfigStore Database;

    private readonly List<object> mailboxes = new();
    private readonly List<object> users = new();

    public TestStore()
    {
        Directory.CreateDirectory(Root);
        Paths = new TestPaths(Root);
        // The only user's password is hashed from the UTF-8 bytes of UserPassword, so tests sign
        // in with that constant as plain text.
        users.Add(new { ID = "systemuser_1", Name = UserName, PasswordHash = PasswordHasher.HashPassword(Encoding.UTF8.GetBytes(UserPassword)) });
    }

    /// <summary>Adds a mailbox whose key pair the test makes from its own 32 key bytes.</summary>
    public TestStore WithMailbox(string id, string name, MailboxStatus status)
    {
        // The id is padded with 'k' and cut to 32 characters. For example, "box1" becomes "box1"
        // followed by 28 'k's, giving a 32-byte key. Ids that agree in their first 32 characters
        // get the same key.
        byte[] key = Encoding.ASCII.GetBytes(id.PadRight(32, 'k').Substring(0, 32));
        using var rsa = RSA.Create(2048);
        var keyPair = new KeyPair
        {
            PublicKey = RsaKeySerializer.Serialize(rsa.ExportParameters(false)),
            EncryptedPublicAndPrivateKey = AesCrypto.Encrypt(RsaKeySerializer.Serialize(rsa.ExportParameters(true)), key)
        };
        MailboxKeys[id] = key;
        mailboxes.Add(new { ID = id, Name = name, Description = name + " box", Status = status.ToString(), KeyPair = keyPair });
        return this;
    }

    public GatewayConfigStore Open(LogLevel level = LogLevel.Information, string ports = "", string certificate = "\"CertificateStoreLocation\": \"Store\", \"CertificateThumbprint\": \"00\"")
    {
        // The JSON is built by concatenation. So ports must start with a comma, and certificate
        // must be bare properties without braces. The level is written by its enum name.
        File.WriteAllText(Paths.ConfigPath, "{ \"Domain\": \"mail.test\", " + certificate + ", \"LogLevel\": \"" + level + "\"" + ports + ", \"LetsEncrypt\": { \"Enabled\": false } }");
        File.WriteAllText(Paths.UsersPath, JsonConvert.SerializeObject(new { Users = users, Mailboxes = mailboxes }));
        // Database is set here so MailStore uses the latest store.
        return Database = Reload();
    }

    /// <summary>Reads the files again, as the program does at its next start.</summary>
    public GatewayConfigStore Reload() => new GatewayConfigStore(FileSystem, new CertificateRepository(FileSystem), new KeyPairCreator(), Paths, Clock);

    public EncryptedFileStore MailStore()
        => new EncryptedFileStore(Database, new HybridStreamCipher(new KeyPairRetriever(Database)), FileSystem, Clock);

    public void Dispose()
    {
        // The recursive delete also removes the logs and data subfolders.
        Directory.Delete(Root, true);
    }
}
