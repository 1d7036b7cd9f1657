using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PlatformShared;

// Holds the gateway configuration and user data, and reads and writes
// them to the file system
internal sealed class GatewayConfigStore : AccountDatabase
{
    private readonly IFileSystem FileSystem;
    private readonly ICertificateManager Certificates;
    private readonly IKeyCipher KeyCipher;
    private readonly AppPathsBase Paths;
    private readonly ClockBase Clock;
    private ServerConfig Data;
    private readonly GatewayData UserData;
    private X509Certificate2 Certificate;

    /// <summary>
    /// Gets the path of the settings file
    /// </summary>
    public string SettingsKey { get { return Paths.SettingsPath; } }

    /// <summary>
    /// Gets the path of the server configuration file
    /// </summary>
    public string ConfigStoreKey { get { return Paths.ConfigPath; } }

    /// <summary>
    /// Gets the path of the users file
    /// </summary>
    public string UsersStoreKey { get { return Paths.UsersPath; } }

    /// <summary>
    /// Gets the directory of the mail store
    /// </summary>
    public string DataDirectory { get { return Paths.DataDirectory; } }

    /// <summary>
    /// Gets the server's hostname
    /// </summary>
    public string Domain { get { return Data.Domain; } }

    /// <summary>
    /// Gets the server's SMTP port
    /// </summary>
    public int ListenPort { get { return Data.Port; } }

    /// <summary>
    /// Gets the logging level
    /// </summary>
    public LogLevel MinimumLogLevel { get { return Data.LogLevel; } }

    /// <summary>
    /// Gets the BinaryMime support flag
    /// </summary>
    public bool BinaryMimeSupport { get { return Data.BinaryMimeSupport; } }

    private object certificateLock = new object();

    public GatewayConfigStore(IFileSystem FileSystem, ICertificateManager Certificates, IKeyCipher KeyCipher, AppPathsBase Paths, ClockBase Clock) 
    {
        if (FileSystem == null) { throw new ArgumentNullException(nameof(FileSystem)); }
        if (Certificates == null) { throw new ArgumentNullException(nameof(Certificates)); }
        if (KeyCipher == null) { throw new ArgumentNullException(nameof(KeyCipher)); }
        if (Paths == null) { throw new ArgumentNullException(nameof(Paths)); }
        if (Clock == null) { throw new ArgumentNullException(nameof(Clock)); }

        this.FileSystem = FileSystem;
        this.Certificates = Certificates;
        this.KeyCipher = KeyCipher;
        this.Paths = Paths;
        this.Clock = Clock;

        if (FileSystem.FileExists(ConfigStoreKey))
        {
            try
            {
                // Only JsonSerializationException is wrapped. Other read or parse errors propagate
                // unchanged.
                Data = JsonConvert.DeserializeObject<ServerConfig>(FileSystem.ReadTextFile(ConfigStoreKey), ServerDefaults.JsonSettings);
            }
            catch (JsonSerializationException ex)
            {
                // The message text of the original exception is kept, but the exception object
                // itself is not attached.
                throw new StreamException("An error occured deserializing the SMTP configuration data: " + ex.Message);
            }

            // Validation runs before the Let's Encrypt defaults are filled in. It never looks at
            // that section, so a missing section does not cause a load to fail.
            ValidateServerConfigData();

            // A file without a Let's Encrypt section gets disabled defaults. The file is written
            // back at once, so after the first load the section is always present on disk.
            if (Data.LetsEncrypt == null)
            {
                Data.LetsEncrypt = new LetsEncryptSettings
                {
                    Enabled = ServerDefaults.DefaultLetsEncryptEnabled,
                    HTTP01ChallengePort = ServerDefaults.DefaultChallengePort
                };

                this.SaveServerConfigData();
            }
        }
        else
        {
            // No configuration was found. Set defaults
            Data = new ServerConfig { CertificateStoreLocation = CertificateStore.Store, CertificateThumbprint = null, Domain = "smtp.mail", Port = ServerDefaults.DefaultPortValue, LogLevel = LogLevel.Information, BinaryMimeSupport = ServerDefaults.DefaultBinaryMimeSupport };

            Data.LetsEncrypt = new LetsEncryptSettings
            {
                Enabled = ServerDefaults.DefaultLetsEncryptEnabled,
                HTTP01ChallengePort = ServerDefaults.DefaultChallengePort
            };

            this.SaveServerConfigData();
        }

        if (FileSystem.FileExists(UsersStoreKey))
        {
            // Unlike the server configuration, errors while reading the users file are not wrapped
            // here.
            UserData = JsonConvert.DeserializeObject<GatewayData>(FileSystem.ReadTextFile(UsersStoreKey), ServerDefaults.JsonSettings);
        }
        else
        {
            // No user data. Set defaults
            UserData = new GatewayData();
            ((User2)CreateSystemUser("serverpassword", out byte[] issuedPassword)).PasswordHash = PasswordHasher.HashPassword(Encoding.UTF8.GetBytes("serverpassword"));
            // The file is saved straight away, so the next start reads this user instead of
            // creating another one.
            this.SaveUserData();
        }
    }

    /// <summary>
    /// Validates the server configuration data
    /// </summary>
    private void ValidateServerConfigData() 
    {
        if (string.IsNullOrWhiteSpace(Data.Domain))
        {
            throw new StreamException("The server domain name cannot be empty");
        }
        if (Data.CertificateStoreLocation == CertificateStore.Store && string.IsNullOrWhiteSpace(Data.CertificateThumbprint))
        {
            throw new StreamException("When the certificate is configured to be loaded from the OS certificate store, a certificate thumbprint must be specified.");
        }
        if (Data.CertificateStoreLocation == CertificateStore.Filesystem)
        {
            if (string.IsNullOrWhiteSpace(Data.CertificatePrivateKeyFile) || string.IsNullOrWhiteSpace(Data.CertificatePublicKeyFile))
            {
                throw new StreamException("When the certificate is configured to be loaded from the file system, a certificate private key and public key must be specified.");
            }
        }
        if (!PortValidator.IsValidPort(Data.Port))
        {
            throw new StreamException($"The server SMTP port number {Data.Port} is invalid or not in the permitted range");
        }
        if (Data.Ports != null)
        {
            // Each port claimed so far maps to a label naming its owner. The base port is added
            // first, so any rule port equal to it is reported as used by "base configuration
            // port". For example, with Port 25 and a rule "submission" using ImplicitTLS 465,
            // StartTLS 587 and Unencrypted 25, loading fails with "Duplicate port number 25 found
            // in submission".
            Dictionary<int, string> portRuleToPortMap = new Dictionary<int, string>();
            portRuleToPortMap.Add(Data.Port, "base configuration port");
            foreach (var entry in Data.Ports)
            {
                // Each port is checked with ContainsKey before it is added. Without that check,
                // Dictionary.Add would throw a plain ArgumentException instead of this
                // StreamException. This also catches ports repeated inside a single rule, such as
                // ImplicitTLS equal to StartTLS.
                if (portRuleToPortMap.ContainsKey(entry.Value.ImplicitTLS))
                {
                    throw new StreamException($"Duplicate port number {entry.Value.ImplicitTLS} found in {entry.Key}. Already in use by {portRuleToPortMap[entry.Value.ImplicitTLS]}");
                }

                if (!PortValidator.IsValidPort(entry.Value.ImplicitTLS))
                {
                    throw new StreamException($"Invalid or disallowed {entry.Value.ImplicitTLS} found for {entry.Key}");
                }
                portRuleToPortMap.Add(entry.Value.ImplicitTLS, entry.Key + " port");

                if (portRuleToPortMap.ContainsKey(entry.Value.StartTLS))
                {
                    throw new StreamException($"Duplicate port number {entry.Value.StartTLS} found in {entry.Key}. Already in use by {portRuleToPortMap[entry.Value.StartTLS]}");
                }

                if (!PortValidator.IsValidPort(entry.Value.StartTLS))
                {
                    throw new StreamException($"Invalid or disallowed {entry.Value.StartTLS} found for {entry.Key}");
                }
                portRuleToPortMap.Add(entry.Value.StartTLS, entry.Key + " StartTLS port");

                // The unencrypted port is optional, so it is only checked and claimed when it is
                // present.
                if (entry.Value.Unencrypted.HasValue)
                {
                    if (portRuleToPortMap.ContainsKey(entry.Value.Unencrypted.Value))
                    {
                        throw new StreamException($"Duplicate port number {entry.Value.Unencrypted.Value} found in {entry.Key}. Already in use by {portRuleToPortMap[entry.Value.Unencrypted.Value]}");
                    }

                    if (!PortValidator.IsValidPort(entry.Value.Unencrypted.Value))
                    {
                        throw new StreamException($"Invalid or disallowed {entry.Value.Unencrypted.Value} found for {entry.Key}");
                    }
                    portRuleToPortMap.Add(entry.Value.Unencrypted.Value, entry.Key + " Unencrypted port");
                }
            }
        }
    }

    /// <summary>
    /// Saves the server configuration data
    /// </summary>
    private void SaveServerConfigData() 
    {
        EnsureDirectoryExists(this.FileSystem.GetDirectoryName(ConfigStoreKey));
        this.FileSystem.WriteTextFile(ConfigStoreKey, JsonConvert.SerializeObject(Data, ServerDefaults.JsonSettings));
    }

    /// <summary>
    /// Saves the user configuration data
    /// </summary>
    private void SaveUserData() 
    {
        EnsureDirectoryExists(this.FileSystem.GetDirectoryName(UsersStoreKey));
        this.FileSystem.WriteTextFile(UsersStoreKey, JsonConvert.SerializeObject(UserData, ServerDefaults.JsonSettings));
    }

    /// <summary>
    /// Saves all configurations.
    /// Used during provisioning 
    /// </summary>
    public void SaveAll()
    {
        SaveServerConfigData();
        SaveUserData();
    }

    /// <summary>
    /// Creates the given directory if it does not exist yet
    /// </summary>
    private void EnsureDirectoryExists(string Directory)
    {
        if (!this.FileSystem.DirectoryExists(Directory))
        {
            this.FileSystem.CreateDirectory(Directory);
        }
    }

    /// <summary>
    /// Gets the SSL certificate
    /// </summary>
    public X509Certificate2 GetCertificate()
    {
        // The certificate is loaded once and then cached. The lock makes concurrent callers share
        // a single load. If the manager returns null, or the store location matches neither case,
        // null is returned and loading is tried again on the next call.
        lock (certificateLock)
        {
            if (Certificate == null)
            {
                if (Data.CertificateStoreLocation == CertificateStore.Store)
                {
                    Certificate = Certificates.FindByThumbprint(Data.CertificateThumbprint);
                }
                else if (Data.CertificateStoreLocation == CertificateStore.Filesystem)
                {
                    Certificate = Certificates.LoadCertificate(Data.CertificatePublicKeyFile, Data.CertificatePrivateKeyFile);
                }
            }
            return Certificate;
        }
    }

    /// <summary>
    /// Replaces the certificate in whichever storage is configured. For any other location, nothing
    /// changes. The new thumbprint is only held in memory until SaveAll writes the configuration.
    /// </summary>
    public void SetCertificate(X509Certificate2 certificate)
    {
        lock (certificateLock)
        {
            switch (Data.CertificateStoreLocation)
            {
                case CertificateStore.Store:
                    // The previous certificate is removed from the OS store before the new one is
                    // added. When no thumbprint is set yet, nothing is deleted.
                    if (!string.IsNullOrEmpty(Data.CertificateThumbprint))
                    {
                        this.Certificates.RemoveCertificate(Data.CertificateThumbprint);
                    }
                    this.Certificates.InstallCertificate(certificate);
                    Data.CertificateThumbprint = certificate.Thumbprint;
                    // The cache is cleared so that the next GetCertificate reloads the certificate
                    // from storage.
                    Certificate = null;
                    break;
                case CertificateStore.Filesystem:
                    // This overwrites the files at the configured public and private key paths.
                    // The thumbprint is still recorded, even though loading from the file system
                    // does not use it.
                    this.Certificates.SaveCertificate(certificate, Data.CertificatePublicKeyFile, Data.CertificatePrivateKeyFile);
                    Data.CertificateThumbprint = certificate.Thumbprint;
                    this.Certificate = null;
                    break;
                default:
                    break;
            }
        }
    }

    public string CertificateThumbprint { get { return this.Data.CertificateThumbprint; } }

    /// <summary>
    /// Gets the port configuration value by the TCP port number
    /// </summary>
    /// <param name="port">The TCP port like '25', '587' or '2525'</param>
    /// <returns>The specified port configuration value for the given port number if the configuration exists, else null</returns>
    public PortSettings GetPortConfigurationValue(string port)
    {
        if (Data.Ports == null)
        {
            return null;
        }
        // The key is the port number as text, for example "587", not an int.
        if (Data.Ports.ContainsKey(port))
        {
            return Data.Ports[port];
        }
        return null;
    }

    /// <summary>
    /// Gets the Let's Encrypt setting
    /// </summary>
    public LetsEncryptSettings LetsEncrypt
    {
        get
        {
            return Data.LetsEncrypt;
        }
    }

    /// <summary>
    /// Creates a new user mailbox
    /// </summary>
    /// <returns></returns>
    public IMailbox CreateUserMailbox(out byte[] encryptionKeyPrivateKey)
    {
        // The ID is the new id with its dashes removed and lowercased, behind a "mailbox_" prefix.
        // The mailbox is only added in memory and is written to disk by SaveAll.
        Mailbox mailbox = new Mailbox()
        {
            ID = "mailbox_" + Clock.NewGuid().ToString().Replace("-", "").ToLowerInvariant(),
            KeyPair = KeyCipher.CreateKeyPair(out encryptionKeyPrivateKey)
        };

        // Only the key pair is stored in the mailbox. The private key reaches the caller solely
        // through the out parameter.
        UserData.Mailboxes.Add(mailbox);

        return mailbox;
    }

    /// <summary>
    /// Removes the given mailbox
    /// </summary>
    /// <param name="ID"></param>
    public void RemoveUserMailbox(string ID)
    {
        var existingMailbox = UserData.Mailboxes.FirstOrDefault(m => m.ID == ID);
        if (existingMailbox == null)
        {
            // Removing an unknown ID throws rather than being silently ignored.
            throw new ArgumentException("The given mailbox is not present", nameof(ID));
        }

        UserData.Mailboxes.Remove(existingMailbox);
    }

    /// <summary>
    /// Returns a collection of user mailboxes
    /// </summary>
    /// <returns></returns>
    public IEnumerable<IMailbox> GetUserMailboxes()
    {
        // This returns the live list, so callers see later additions and removals.
        return UserData.Mailboxes;
    }

    /// <summary>
    /// Gets a user mailbox, or null if not found/available
    /// </summary>
    /// <param name="ID"></param>
    public IMailbox GetUserMailbox(string ID)
    {
        return UserData.Mailboxes.FirstOrDefault(m => m.ID == ID);
    }

    /// <summary>
    /// Indicates whether the given private key matches the key pair of a mailbox
    /// </summary>
    /// <param name="ID">The ID of the mailbox</param>
    /// <param name="PrivateKey">The private key to verify</param>
    public bool GetMailboxKeyVerified(string ID, byte[] PrivateKey)
    {
        var mailbox = GetUserMailbox(ID);
        if (mailbox == null)
        {
            throw new ArgumentException("The user is not present", nameof(ID));
        }

        return KeyCipher.VerifyKeyPair(mailbox.KeyPair, PrivateKey);
    }

    /// <summary>
    /// Generates a new encryption key pair for a given mailbox
    /// </summary>
    /// <param name="ID">The ID of the mailbox</param>
    public void ResetMailboxKey(string ID, out byte[] PrivateKey)
    {
        var mailbox = UserData.Mailboxes.FirstOrDefault(m => m.ID == ID);
        if (mailbox == null)
        {
            throw new ArgumentException("The user is not present", nameof(ID));
        }

        // The previous key pair is replaced. Only the new private key is returned, and the change
        // is not persisted until the next save.
        mailbox.KeyPair = KeyCipher.CreateKeyPair(out PrivateKey);
    }

    /// <summary>
    /// Creates a system user
    /// </summary>
    public AccountRecord CreateSystemUser(string Username, out byte[] Password)
    {
        // Username & ID must be globally unique
        if (UserData.Users.Any(m => m.Name.ToLowerInvariant() == Username.ToLowerInvariant()))
        {
            throw new ArgumentException("A user with the given name is already present", nameof(Username));
        }

        User2 NewUser = new User2() { Name = Username, ID = "systemuser_" + Clock.NewGuid().ToString().Replace("-", "").ToLowerInvariant() };
        // The password itself will not be stored
        Password = NewUser.GeneratePassword();

        // The user is added in memory only. The caller receives the plain password, while only its
        // hash is kept.
        UserData.Users.Add(NewUser);
        return NewUser;
    }

    /// <summary>
    /// Removes the given system user
    /// </summary>
    /// <param name="ID">The ID of the user</param>
    public void RemoveSystemUser(string ID)
    {
        var Existing = UserData.Users.FirstOrDefault(m => m.ID == ID);
        if (Existing == null)
        {
            throw new ArgumentException("The user is not present", nameof(ID));
        }

        // At least one system user should always be present
        if (UserData.Users.Count == 1)
        {
            throw new InvalidOperationException("At least one system user must always be present");
        }

        UserData.Users.Remove(Existing);
    }

    /// <summary>
    /// Gets a collection of system users
    /// </summary>
    /// <returns></returns>
    public IEnumerable<AccountRecord> GetAllSystemUsers()
    {
        return UserData.Users;
    }

    /// <summary>
    /// Gets information about a system user
    /// </summary>
    public AccountRecord GetSystemUser(string ID)
    {
        return UserData.Users.FirstOrDefault(m => m.ID == ID);
    }

    /// <summary>
    /// Gets an MSA user
    /// </summary>
    public AccountRecord GetMSAUser(string Username)
    {
        // Unlike the uniqueness check in CreateSystemUser, this lookup matches the name with exact
        // case.
        return UserData.Users.FirstOrDefault(m => m.Name == Username);
    }

    /// <summary>
    /// Contains data and functionallity for email user mailboxes
    /// </summary>
    internal class Mailbox : IMailbox
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public MailboxStatus Status { get; set; }

        public KeyPair KeyPair { get; set; }
    }

    /// <summary>
    /// Contains data and functionallity for system user passwords
    /// </summary>
    internal class User2 : AccountRecord
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string PasswordHash { get; set; }

        /// <summary>
        /// Checks the given password against the stored hash
        /// </summary>
        public bool VerifyPassword(byte[] Password)
        {
            return PasswordHasher.VerifyPassword(PasswordHash, Password);
        }

        /// <summary>
        /// Generates a new random password, stores its hash and returns the password
        /// </summary>
        public byte[] GeneratePassword()
        {
            // Only the hash of the random token is kept on the user. The returned bytes are the
            // only copy of the password.
            byte[] password = TokenGenerator.Generate(null);
            PasswordHash = PasswordHasher.HashPassword(password);
            return password;
        }
    }

    internal class GatewayData
    {
        /// <summary>
        /// The initializers give a new instance empty lists, so Users and Mailboxes are not null
        /// unless the JSON sets them to null explicitly.
        /// </summary>
        public List<User2> Users { get; set; } = new List<User2>();

        public List<Mailbox> Mailboxes { get; set; } = new List<Mailbox>();
    }
}
