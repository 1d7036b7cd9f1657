using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PlatformShared;

// The contracts between the program's parts; each is implemented by the class named in its comment.

/// <summary>Writes log entries (EventLogger, and each sink through LoggerBase).</summary>
public interface AcmeLogger
{
    void Log(LogLevel level, string message, params KeyValuePair<string, string>[] properties);
}

/// <summary>The server configuration and the users file (GatewayConfigStore).</summary>
public interface AccountDatabase
{
    string SettingsKey { get; }
    string ConfigStoreKey { get; }
    string UsersStoreKey { get; }
    string DataDirectory { get; }
    string Domain { get; }
    int ListenPort { get; }
    LogLevel MinimumLogLevel { get; }
    bool BinaryMimeSupport { get; }
    string CertificateThumbprint { get; }
    LetsEncryptSettings LetsEncrypt { get; }
    void SaveAll();
    X509Certificate2 GetCertificate();
    void SetCertificate(X509Certificate2 certificate);
    PortSettings GetPortConfigurationValue(string port);
    IMailbox CreateUserMailbox(out byte[] encryptionKeyPrivateKey);
    void RemoveUserMailbox(string ID);
    IEnumerable<IMailbox> GetUserMailboxes();
    IMailbox GetUserMailbox(string ID);
    bool GetMailboxKeyVerified(string ID, byte[] PrivateKey);
    void ResetMailboxKey(string ID, out byte[] PrivateKey);
    AccountRecord CreateSystemUser(string Username, out byte[] Password);
    IEnumerable<AccountRecord> GetAllSystemUsers();
    AccountRecord GetSystemUser(string ID);
    AccountRecord GetMSAUser(string Username);
}

/// <summary>A mailbox of the users file (GatewayConfigStore.Mailbox).</summary>
public interface IMailbox
{
    string ID { get; }
    string Name { get; set; }
    string Description { get; set; }
    MailboxStatus Status { get; set; }
    KeyPair KeyPair { get; set; }
}

/// <summary>A system user of the users file (GatewayConfigStore.User2).</summary>
public interface AccountRecord
{
    string ID { get; }
    string Name { get; }
    bool VerifyPassword(byte[] Password);
    byte[] GeneratePassword();
}

public enum MailboxStatus
{
    Active,
    Suspended
}

public enum EntityStatus
{
    Active,
    Suspended
}

/// <summary>Where the server certificate is kept.</summary>
public enum CertificateStore
{
    Store,
    Filesystem
}

/// <summary>Certificates in the OS store or as files (CertificateRepository).</summary>
public interface ICertificateManager
{
    X509Certificate2 LoadCertificate(string certPath, string keyPath);
    X509Certificate2 FindByThumbprint(string thumbprint);
    void SaveCertificate(X509Certificate2 cert, string certPath, string keyPath);
    void InstallCertificate(X509Certificate2 cert);
    void RemoveCertificate(string thumbprint);
}

/// <summary>Mailbox key pairs (KeyPairCreator).</summary>
public interface IKeyCipher
{
    KeyPair CreateKeyPair(out byte[] key);
    bool VerifyKeyPair(KeyPair keyPair, byte[] key);
}

/// <summary>The program's files and folders (MessageTexts on Linux, AppDataPaths on Windows).</summary>
public interface AppPathsBase
{
    string SettingsPath { get; }
    string ConfigPath { get; }
    string UsersPath { get; }
    string LogDirectory { get; }
    string DataDirectory { get; }
}

/// <summary>Time, ids and threads (ClockService).</summary>
public interface ClockBase
{
    DateTime LocalNow { get; }
    DateTimeOffset LocalNowOffset { get; }
    Guid NewGuid();
    int CurrentThreadId { get; }
}

/// <summary>The console (ConsoleWriter).</summary>
public interface ConsoleBase
{
    void WriteValue<T>(T value);
    void WriteValueLine<T>(T value);
    void WriteEmptyLine();
    ConsoleColor TextColor { get; set; }
}

/// <summary>Files and folders (FileSystemService).</summary>
public interface IFileSystem
{
    string CombinePath(params string[] parts);
    string GetDirectoryName(string path);
    string GetFileNameWithoutExtension(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    bool FileExists(string path);
    void DeleteEmptyDirectory(string path);
    void DeleteDirectoryRecursive(string path);
    IEnumerable<string> GetFilesByCreationTime(string directory, string searchPattern);
    string ReadTextFile(string path);
    void WriteTextFile(string path, string content);
    void WriteBinaryFile(string path, byte[] data);
    byte[] ReadBinaryFile(string path);
    Stream CreateNewStream(string path);
    Stream OpenAppendStream(string path);
    Stream OpenReadStream(string path);
    void MoveFile(string sourcePath, string destinationPath);
    void DeleteFile(string path);
}

/// <summary>The environment the program runs in (EnvironmentSettings).</summary>
public interface DeviceInfo
{
    EnvironmentType Type { get; }
    string BasePath { get; }
}

/// <summary>Command line and environment variables (EnvironmentDetector.Instance).</summary>
public interface EnvironmentProvider
{
    string[] GetCommandLineArgs();
    string GetEnvironmentVariable(string variableName);
}

/// <summary>Encrypts a stored mail for its mailbox (HybridStreamCipher).</summary>
public interface IStreamCipher
{
    Stream DecryptStream(Stream stream, string packageName, string keyName, byte[] passphrase, out IDisposable[] disposables);
    Stream EncryptStream(Stream stream, string packageName, string keyName, out IDisposable[] disposables);
}

/// <summary>A mailbox's RSA keys (KeyPairRetriever).</summary>
public interface IKeyPairRetriever
{
    RSAParameters GetPrivateKey(string accountId, byte[] key);
    RSAParameters GetPublicKey(string accountId);
}

/// <summary>The mail store, one folder a mailbox (EncryptedFileStore).</summary>
public interface ConnectionOptions
{
    IEnumerable<string> ListKeys(string packageName);
    int Count(string packageName);
    void Delete(string packageName, bool recursive);
    ILineWriter CreateWriter(string packageName);
    ILineReader OpenReader(string packageName, string keyName, byte[] passphrase);
    void DeleteKey(string packageName, string keyName);
}

public interface ILineReader : IDisposable
{
    bool IsAtEnd { get; }
    string ReadLine();
}

public interface ILineWriter : IDisposable
{
    void WriteLine(string line);
    void Commit();
}

/// <summary>A stored mail, by its file name.</summary>
public interface ISecureResource
{
    string Name { get; }
}

/// <summary>A protocol host whose listeners hand it their connections (ServerConfigBase).</summary>
public interface HostContext
{
    string ProtocolName { get; }
    bool IsDisposed { get; }
    int ActiveRequests { get; }
    void MarkDisposed();
    IEnumerable<int> GetPorts();
    void ProcessRequest(IProtocolConnection request);
}

/// <summary>SMTP in (FirstServer).</summary>
public interface IFirstServer : HostContext
{
}

/// <summary>POP3 out (SecondServer).</summary>
public interface ISecondServer : HostContext
{
}

/// <summary>Handed to each protocol host and session (StartupTask).</summary>
public interface HostResolver
{
}

internal sealed class StartupTask : HostResolver
{
}

/// <summary>A line-oriented text channel.</summary>
public interface ILineChannel
{
    string ReadLine();
    byte[] ReadBytes(int count);
    void WriteLine(string line);
}

/// <summary>A channel that can be upgraded to TLS.</summary>
public interface ITlsChannel
{
    bool IsSecured { get; }
    void StartTlsServerDefault();
}

/// <summary>One TCP connection (ProtocolConnection).</summary>
public interface IProtocolConnection : ILineChannel, ITlsChannel, IDisposable
{
    int? LocalPort { get; }
    string RemoteEndPointText { get; }
}

/// <summary>Opens outgoing connections (TcpProtocolConnectionFactory).</summary>
public interface IProtocolConnectionFactory
{
    IProtocolConnection CreateConnection(string host, int port, AcmeLogger logSource, AccountDatabase certificateSource, Func<bool> isCancelled);
}

internal static class TlsSettings
{
    public const System.Security.Authentication.SslProtocols EnabledProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
}

/// <summary>Domain and ports for the admin API (PortsProvider).</summary>
public interface ConfigurationService
{
    DomainPorts GetPorts();
}

/// <summary>Mailboxes for the admin API (AccountRepository).</summary>
public interface IAccountStore
{
    IEnumerable<Entity> Search(string filter);
    Entity Get(string id);
    EntityCredentials Create(EntityBase entity);
    Entity Update(string id, EntityBase entity);
    void Delete(string id);
    PasswordInfo GetPassword(string id);
}

/// <summary>Mail left in a mailbox, for the admin API (StoreProxy).</summary>
public interface IMailboxMaintenanceService
{
    void Delete(string mailboxId, bool force);
    int Count(string mailboxId);
}

/// <summary>System users for the admin API (CredentialStore).</summary>
public interface ICredentialRepository
{
    IEnumerable<IdNamePair> GetAllSummaries();
    PasswordInfo GetPassword(string id);
    IdNamePair FindSummary(string name);
}

/// <summary>Answers the authority's HTTP-01 challenges (AcmeChallengeServer).</summary>
public interface AcmeClientProvider
{
    IDisposable StartChallengeServer(int listenPort, IProgress<string> progress, IEnumerable<Certes.Acme.IChallengeContext> challenges, AcmeCertificateClient certificateClient);
}

/// <summary>Renews the certificate through Let's Encrypt (CertificateRenewer).</summary>
public interface CertificateLoader
{
    void Start(Action<X509Certificate2> onCertificateUpdated);
}

/// <summary>The Let's Encrypt environment an account key belongs to.</summary>
public enum AccountKeyType
{
    Staging2,
    Production
}

public delegate void AccountCacheCallback(AccountKeyType keyType, byte[] key);

public delegate void LogCallback(LogLevel level, string message, Exception exception = null);

internal static class Platform
{
    public static string AuthenticationScheme => StringTable.Get(7514);
}

/// <summary>
/// Hands the embedded resource stream to the string table unchanged.
/// </summary>
internal static class ResourceStreams
{
    public static Stream MSGW_WIN_24_4_0_847_fkrxqmpupd(Stream stream) => stream;
}
