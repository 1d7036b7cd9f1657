/*
 * Loads, checks and saves the gateway settings and the account state, and manages the users and
 * mailboxes held in that state. The constructor reads the settings object through the file
 * accessor and rejects a blank domain, missing certificate details, or clashing or out-of-range
 * ports. When no settings object exists, it writes a default one instead. It then loads the
 * account state, or creates one with a default user and saves it at once. Registering, removing
 * and resetting users or mailboxes change only the in-memory state until Save writes both objects
 * back. The certificate is looked up on first request and kept for later calls.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using PlatformShared;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

internal sealed class GatewayConfigStore : CertificateSource
{
    readonly FileAccessor persistanceEngine;
    readonly IKeyPairProvider cryptoEngine;
    readonly ICertificateInstaller certificateInstaller;
    readonly IConfigKeys configKeys;
    readonly IIdGenerator resourceFactory;
    readonly InstallationRoot settings;
    /// <summary>
    /// Holds the users and mailboxes; every register, unregister and reset method edits these
    /// lists, and only SaveState or Save persists them.
    /// </summary>
    readonly AccountData state;
    /// <summary>
    /// Cache filled by GetX509Certificate; it stays null until a lookup returns a certificate.
    /// </summary>
    X509Certificate2 certificate;

    public string DataDirectory => configKeys.DataDirectory;
    public string StateFileName => configKeys.StateFileName;
    public string SettingsFileName => configKeys.SettingsFileName;

    public string Domain => settings.Domain;

    /// <summary>
    /// Reserved before the configured ports are checked, so no port mapping may reuse it.
    /// </summary>
    public int ImplicitTlsPort => 8450;

    public PlatformShared.LogLevel CurrentLogLevel => settings.LogLevel;

    /// <summary>
    /// All five dependencies are assigned before SettingsFileName and SaveConfiguration are used,
    /// because both read configKeys and persistanceEngine.
    /// </summary>
    public GatewayConfigStore(FileAccessor pe, ICertificateInstaller ci, IKeyPairProvider ce, IConfigKeys ck, IIdGenerator rf)
    {
        if (pe == null)
            throw new ArgumentNullException(Strings.Settings_arg_pe);

        if (ci == null)
            throw new ArgumentNullException(Strings.Settings_arg_ci);

        if (ce == null)
            throw new ArgumentNullException(Strings.Settings_arg_ce);

        if (ck == null)
            throw new ArgumentNullException(Strings.Settings_arg_ck);

        if (rf == null)
            throw new ArgumentNullException(Strings.Settings_arg_rf);

        persistanceEngine = pe;
        certificateInstaller = ci;
        cryptoEngine = ce;
        configKeys = ck;
        resourceFactory = rf;

        if (pe.PersistedObjectExists(SettingsFileName))
        {
            try
            {
                settings = JsonConvert.DeserializeObject<InstallationRoot>(persistanceEngine.GetPersistedObject(SettingsFileName), PersistenceMechanism.JsonSettings);
            }
            catch (JsonSerializationException ex)
            {
                // Serialization errors are rethrown as a settings load error with the parser
                // message appended.
                throw new SettingsLoadException(Strings.Settings_err_deserialization + ex.Message);
            }

            if (String.IsNullOrWhiteSpace(settings.Domain))
                throw new SettingsLoadException(Strings.Settings_err_DomainCantBeNullorSpaceOnly);

            // Store mode needs a thumbprint to find the installed certificate; filesystem mode
            // below needs both key file paths instead.
            if (settings.CertificateStoreLocation == CertificateStore.Store && String.IsNullOrWhiteSpace(settings.CertificateThumbprint))
                throw new SettingsLoadException(Strings.Settings_err_CertificateThumbprintCantBeEmpty);

            if (settings.CertificateStoreLocation == CertificateStore.Filesystem)
                if (String.IsNullOrWhiteSpace(settings.CertificatePrivateKeyFile) || String.IsNullOrWhiteSpace(settings.CertificatePublicKeyFile))
                    throw new SettingsLoadException(Strings.Settings_err_CertificateKeyFilesOnlyInFilesystemMode);

            // A null port map means no listeners are configured, so the port checks are skipped.
            if (settings.Ports != null)
            {
                // Maps each claimed port to a label for its owner, so a duplicate error can name
                // both sides. For example, if mapping "a" uses 993 for implicit TLS and mapping
                // "b" uses 993 for StartTLS, the check for "b" finds 993 labelled "a IMAP Implicit
                // TLS".
                var usedPorts = new Dictionary<int, string>();
                usedPorts.Add(ImplicitTlsPort, "Internal SMTP Implicit TLS");

                foreach (var portMapping in settings.Ports)
                {
                    // The duplicate check runs before the range check, so a repeated invalid port
                    // is reported as a duplicate. A StartTLS port equal to the same mapping's
                    // implicit port is also caught, because the implicit port is added first.
                    if (usedPorts.ContainsKey(portMapping.Value.ImplicitTLS))
                        throw new SettingsLoadException(string.Format(Strings.Settings_err_DuplicatePortUsedImplicitTLS, portMapping.Value.ImplicitTLS, portMapping.Key, usedPorts[portMapping.Value.ImplicitTLS]));

                    if (portMapping.Value.ImplicitTLS <= 0 || portMapping.Value.ImplicitTLS > 65535)
                        throw new SettingsLoadException(string.Format(Strings.Settings_err_InvalidPortDefinedImplicit, portMapping.Value.ImplicitTLS, portMapping.Key));

                    usedPorts.Add(portMapping.Value.ImplicitTLS, portMapping.Key + " IMAP Implicit TLS");


                    if (usedPorts.ContainsKey(portMapping.Value.StartTLS))
                        throw new SettingsLoadException(string.Format(Strings.Settings_err_DuplicatePortUsedStartTLS, portMapping.Value.StartTLS, portMapping.Key, usedPorts[portMapping.Value.StartTLS]));

                    if (portMapping.Value.StartTLS <= 0 || portMapping.Value.StartTLS > 65535)
                        throw new SettingsLoadException(string.Format(Strings.Settings_err_InvalidPortDefinedStarttls, portMapping.Value.StartTLS, portMapping.Key));

                    usedPorts.Add(portMapping.Value.StartTLS, portMapping.Key + " IMAP StartTLS");

                    // The unencrypted port is optional and is checked and claimed only when set.
                    if (portMapping.Value.Unencrypted != null)
                    {
                        if (usedPorts.ContainsKey(portMapping.Value.Unencrypted.GetValueOrDefault()))
                            throw new SettingsLoadException(string.Format(Strings.Settings_err_DuplicatePortUsedUnencrypted, portMapping.Value.Unencrypted, portMapping.Key, usedPorts[portMapping.Value.Unencrypted.GetValueOrDefault()]));

                        if (portMapping.Value.Unencrypted <= 0 || portMapping.Value.Unencrypted > 65535)
                            throw new SettingsLoadException(string.Format(Strings.Settings_err_InvalidPortDefinedUnencrypted, portMapping.Value.Unencrypted.GetValueOrDefault(), portMapping.Key));

                        usedPorts.Add(portMapping.Value.Unencrypted.GetValueOrDefault(), portMapping.Key + " IMAP Unencrypted");
                    }
                }
            }
        }
        else
        {
            // Defaults are written straight away, so the next start finds a settings object to
            // load.
            settings = new InstallationRoot();
            settings.CertificateStoreLocation = CertificateStore.Store;
            settings.CertificateThumbprint = null;
            settings.Domain = Strings.Settings_setting_DefaultDomain;
            settings.LogLevel = PlatformShared.LogLevel.Information;

            SaveConfiguration();
        }

        // Existing state is deserialized as-is, without the checks that are applied to settings.
        if (pe.PersistedObjectExists(StateFileName))
            state = JsonConvert.DeserializeObject<AccountData>(persistanceEngine.GetPersistedObject(StateFileName), PersistenceMechanism.JsonSettings);
        else
        {
            state = new AccountData();

            byte[] defaultPassword;
            // RegisterUser adds the user to the new state. The generated password is not kept, and
            // the hash is then replaced with one computed from the UTF-8 bytes of the default user
            // name.
            var defaultUser = (UserAccount)RegisterUser(Strings.Settings_state_DefaultUserName, out defaultPassword);
            defaultUser.PasswordHash = PasswordHasher.GetHash(System.Text.Encoding.UTF8.GetBytes(Strings.Settings_state_DefaultUserName));

            SaveState();
        }

    }

    private void SaveConfiguration()
    {
        // The object's directory is created if needed before writing; SaveState does the same for
        // the state object.
        ValidateResource(persistanceEngine.GetObjectPath(SettingsFileName));

        persistanceEngine.PersistObject(SettingsFileName, JsonConvert.SerializeObject(settings, PersistenceMechanism.JsonSettings));
    }

    private void SaveState()
    {
        ValidateResource(persistanceEngine.GetObjectPath(StateFileName));

        persistanceEngine.PersistObject(StateFileName, JsonConvert.SerializeObject(state, PersistenceMechanism.JsonSettings));
    }

    public void Save()
    {
        SaveConfiguration();
        SaveState();
    }

    /// <summary>
    /// Hands the full object path to the accessor's directory check, and creates the directory when
    /// the check fails.
    /// </summary>
    void ValidateResource(string filename)
    {
        if (!persistanceEngine.PersistentDirectoryExists(filename))
            persistanceEngine.CreatePersistentDirectory(filename);
    }

    /// <summary>
    /// The lookup runs only while no certificate is cached. If the store location is neither Store
    /// nor Filesystem, or the lookup returns null, the result is null and the next call tries
    /// again.
    /// </summary>
    public X509Certificate2 GetX509Certificate()
    {

        if (certificate == null)
        {
            if (settings.CertificateStoreLocation == CertificateStore.Store)
            {
                certificate = certificateInstaller.LocateInstalled(settings.CertificateThumbprint);
            }
            else if (settings.CertificateStoreLocation == CertificateStore.Filesystem)
            {
                certificate = certificateInstaller.LocateInstalled(settings.CertificatePublicKeyFile, settings.CertificatePrivateKeyFile);
            }
        }

        return certificate;
    }

    public string CertificateThumbprint => settings.CertificateThumbprint;

    /// <summary>
    /// Returns null when no ports are configured or the name has no mapping.
    /// </summary>
    public PortListenSettings GetListenSettings(string name)
    {
        if (settings.Ports != null && settings.Ports.ContainsKey(name))
            return settings.Ports[name];

        return null;
    }

    /// <summary>
    /// The ID is the mailbox prefix plus the generated resource's text with hyphens removed and
    /// lowercased; for example, "AB-12" gives "ab12". The key pair's password comes back only
    /// through the out parameter.
    /// </summary>
    public IMailbox RegisterMailbox(out byte[] password)
    {

        Mailbox d = new Mailbox()
        {
            ID = Strings.Settings_prefix_mailbox + resourceFactory.CreateResource().ToString().Replace("-", "").ToLowerInvariant(),
            KeyPair = cryptoEngine.GenerateKeypair(out password)
        };

        // The mailbox is added only in memory; Save must be called to persist it.
        state.Mailboxes.Add(d);

        return d;
    }

    /// <summary>
    /// Throws when no mailbox has the given ID, so a caller can tell a missing mailbox from a
    /// removed one.
    /// </summary>
    public void UnregisterMailbox(string mailboxid)
    {
        Mailbox m = state.Mailboxes.FirstOrDefault(x => x.ID == mailboxid);
        if (m == null)
            throw new ArgumentException(Strings.Settings_err_MailboxNotFound, Strings.Settings_arg_mailboxid);

        state.Mailboxes.Remove(m);
    }

    public IEnumerable<IMailbox> GetMailboxes()
    {
        // Returns the live list, so callers see later registrations and removals.
        return state.Mailboxes;
    }

    public IMailbox GetMailboxById(string id)
    {
        return state.Mailboxes.FirstOrDefault(x => x.ID == id);

    }

    /// <summary>
    /// Throws for an unknown mailbox; otherwise the key provider checks the nonce against that
    /// mailbox's key pair.
    /// </summary>
    public bool PerformMailboxSignVerify(string mailboxId, byte[] nonce)
    {

        var mailbox = GetMailboxById(mailboxId);
        if (mailbox == null)
            throw new ArgumentException(Strings.Settings_err_MailboxNotFound, Strings.Settings_arg_mailboxid);

       return cryptoEngine.Verify(mailbox.KeyPair, nonce);
    }

    public void ResetMailboxPassword(string mailboxId, out byte[] password)
    {

        var m = state.Mailboxes.FirstOrDefault(x => x.ID == mailboxId);
        if (m == null)
            throw new ArgumentException(Strings.Settings_err_MailboxNotFound, Strings.Settings_arg_mailboxid);

       // Replaces the key pair, so the old password no longer matches; the new password is
       // returned only here.
       m.KeyPair = cryptoEngine.GenerateKeypair(out password);

    }

    public IUser RegisterUser(string name, out byte[] password)
    {


        // Names are compared after invariant lowercasing, so "Admin" blocks a later "admin".
        if (state.Users.Any(x => x.Name.ToLowerInvariant() == name.ToLowerInvariant()))
            throw new ArgumentException(Strings.Settings_err_UserAlreadyRegistered, Strings.Settings_arg_name);

        UserAccount u = new UserAccount()
        {
            Name = name,
            ID = Strings.Settings_prefix_user + resourceFactory.CreateResource().ToString().Replace("-", "").ToLowerInvariant()
        };

        password = u.GeneratePassword();

        state.Users.Add(u);

        return u;
    }

    public void UnregisterUser(string userid)
    {

        var user = state.Users.FirstOrDefault(x => x.ID == userid);
        if (user == null)
            throw new ArgumentException(Strings.Settings_err_UserNotFound, Strings.Settings_arg_mailboxid);

        // Refuses to remove the only remaining user, so this method can never empty the user list.
        if (state.Users.Count == 1)
            throw new InvalidOperationException(Strings.Settings_err_UnregisterSingleUser);

        state.Users.Remove(user);
    }

    public IEnumerable<IUser> GetUsers()
    {
        return state.Users;
    }

    public IUser GetUserById(string id)
    {
        return state.Users.FirstOrDefault(x => x.ID == id);
    }

    public IUser GetUserByName(string name)
    {

        // Uses an exact, case-sensitive match, unlike the case-insensitive uniqueness check in
        // RegisterUser.
        return state.Users.FirstOrDefault(x => x.Name == name);
    }

    internal class Mailbox : IMailbox
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Stores the status by its enum name rather than its number in the JSON.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public AccountStatus Status { get; set; }

        public KeyPair KeyPair { get; set; }
    }

    internal class UserAccount : IUser
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string PasswordHash { get; set; }

        /// <summary>
        /// Hashes the given bytes through PasswordHasher and compares the result with the stored
        /// hash.
        /// </summary>
        public bool VerifyPassword(byte[] password)
        {
            return PasswordHasher.Verify(PasswordHash, password);
        }

        public byte[] GeneratePassword()
        {
            // Only the hash is stored; the plain bytes are returned once to the caller.
            byte[] password = SecureRandom.GetBytes(null);
            PasswordHash = PasswordHasher.GetHash(password);
            return password;
        }
    }

    internal class AccountData
    {
        /// <summary>
        /// Both lists start empty, so a new state object can be added to without null checks.
        /// </summary>
        public List<UserAccount> Users { get; set; } = new List<UserAccount>();

        public List<Mailbox> Mailboxes { get; set; } = new List<Mailbox>();
    }
}
