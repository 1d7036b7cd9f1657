using System.Linq;

/// <summary>
/// Factory for the string-based key-value pairs used as log data records.
/// </summary>
internal static class PairFactory
{   
    /// <summary>
    /// Creates a key-value pair with the specified key and value.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    /// <returns>A key-value pair with the specified key and value.</returns>
    public static System.Collections.Generic.KeyValuePair<string, string> Create(string key, string value)
    {
        return new System.Collections.Generic.KeyValuePair<string, string>(key, value);
    }

    /// <summary>
    /// Creates a key-value pair with the specified key and the string form of the specified integer value.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    /// <returns>A key-value pair with the specified key and value.</returns>
    public static System.Collections.Generic.KeyValuePair<string, string> CreateFromInt(string key, int value) 
        => Create(key, value.ToString());
}

/// <summary>
/// Each method forwards to Log with a fixed level; the params array is passed through
/// unchanged and is empty when the caller supplies no records.
/// </summary>
internal static class LoggerExtensions
{
    /// <summary>
    /// Logs an information message to the specified logger.
    /// </summary>
    /// <param name="logger">The logger to log the message to.</param>
    /// <param name="message">The message to be logged.</param>
    /// <param name="data">The log data records. Each record is a key-value pair with a string key and value.</param>
    public static void LogInformation(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Information, message, data);
    }

    /// <summary>
    /// Logs a warning message to the specified logger.
    /// </summary>
    /// <param name="logger">The logger to log the message to.</param>
    /// <param name="message">The warning message.</param>
    /// <param name="data">Optional logging records that provide additional context.</param>
    public static void LogWarning(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Warning, message, data);
    }

    /// <summary>
    /// Logs an error message to the specified logger.
    /// </summary>
    /// <param name="logger">The logger to log the error to.</param>
    /// <param name="message">The error message.</param>
    /// <param name="data">Optional log data records.</param>
    public static void LogError(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Error, message, data);
    }

    /// <summary>
    /// Logs an error message and, on debug level, the same message together with the exception's message and stack trace.
    /// </summary>
    /// <param name="logger">The logger to log the error to.</param>
    /// <param name="message">The error message.</param>
    /// <param name="exception">The exception to be logged.</param>
    /// <param name="data">Optional logging records that provide additional context information.</param>
    public static void LogException(
        this AcmeLogger logger, 
        string message, 
        System.Exception exception,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        // The error entry carries only the message and caller data; exception text and stack trace
        // go to the debug entry alone, so they appear only where debug output is kept.
        logger.Log(PlatformShared.LogLevel.Error, message, data);
        // Concat leaves the caller's array untouched and yields a new one, so the debug entry gets
        // the caller's records first, followed by the two exception records.
        logger.Log(
            PlatformShared.LogLevel.Debug,
            message,
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(data,
            new System.Collections.Generic.KeyValuePair<string, string>[]
            {
                PairFactory.Create(StringTable.Get(44949), exception.Message),
                PairFactory.Create(StringTable.Get(45031), exception.StackTrace)
            })));
    }

    /// <summary>
    /// Logs an audit entry, a change made through the admin API, at information level.
    /// </summary>
    public static void LogAudit(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Information, message, data);
    }

    /// <summary>
    /// Logs a critical message to the specified logger.
    /// </summary>
    /// <param name="logger">The logger to log the message to.</param>
    /// <param name="message">The message to be logged.</param>
    /// <param name="data">The log data records.</param>
    public static void LogCritical(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Critical, message, data);
    }

    public static void LogDebug(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Debug, message, data);
    }

    public static void LogTrace(
        this AcmeLogger logger,
        string message,
        params System.Collections.Generic.KeyValuePair<string, string>[] data)
    {
        logger.Log(PlatformShared.LogLevel.Trace, message, data);
    }
}

/// <summary>
/// Configures the server ports and TLS encryption settings.
/// </summary>
public sealed class PortSettings
{
    /// <summary>
    /// Gets or sets the port number for implicit TLS encryption.
    /// </summary>
    public int ImplicitTLS { get; set; }

    /// <summary>
    /// Gets or sets the port used for STARTTLS encryption.
    /// </summary>
    public int StartTLS { get; set; }

    /// <summary>
    /// Gets or sets the port number for unencrypted communication.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int? Unencrypted { get; set; }
}

/// <summary>
/// Represents the configuration settings for Let's Encrypt.
/// </summary>
public sealed class LetsEncryptSettings
{
    /// <summary>
    /// Gets or sets the port number for the HTTP-01 challenge.
    /// </summary>
    /// <value>
    /// The port number for the HTTP-01 challenge.
    /// </value>
    /// <remarks>
    /// The HTTP-01 challenge is a validation method used by Let's Encrypt to prove ownership of a domain.
    /// This property determines the port on which the server listens for incoming HTTP challenge requests.
    /// </remarks>
    [System.ComponentModel.DefaultValue(ServerDefaults.DefaultChallengePort)]
    [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
    public int HTTP01ChallengePort { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Let's Encrypt certificate generation is enabled.
    /// </summary>
    /// <value><c>true</c> if Let's Encrypt certificate generation is enabled; otherwise, <c>false</c>.</value>
    /// <remarks>
    /// Let's Encrypt is a certificate authority that provides free TLS/SSL certificates for websites.
    /// This property determines whether the certificate generation process is enabled in the SMTP server.
    /// If enabled, the server will automatically generate and install a Let's Encrypt certificate for the domain.
    /// </remarks>
    [System.ComponentModel.DefaultValue(ServerDefaults.DefaultLetsEncryptEnabled)]
    [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets the email address associated with Let's Encrypt.
    /// </summary>
    /// <value>
    /// The email address to be used as the contact for Let's Encrypt certificate-related notifications.
    /// </value>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string EmailAddress { get; set; }

    /// <summary>
    /// Gets or sets the hostname for the Let's Encrypt client.
    /// </summary>
    /// <remarks>
    /// The hostname should be set to the domain name for which the Let's Encrypt certificate is to be provisioned.
    /// </remarks>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Hostname { get; set; }
    
    /// <summary>
    /// Gets or sets the private key for the Let's Encrypt staging account.
    /// </summary>
    /// <value>
    /// The private key for the Let's Encrypt staging account.
    /// </value>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public byte[] AccountPrivateKeyStaging { get; set; }

    /// <summary>
    /// Gets or sets the private key for the Let's Encrypt production account.
    /// </summary>
    /// <value>
    /// The private key for the Let's Encrypt production account.
    /// </value>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public byte[] AccountPrivateKeyProduction { get; set; }
}

/// <summary>
/// Represents the configuration settings for the gateway server.
/// </summary>
internal sealed class ServerConfig
{
    /// <summary>
    /// Gets or sets the domain for the configuration.
    /// </summary>
    /// <value>
    /// The domain for which the configuration applies. This property is required.
    /// </value>
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
    public string Domain { get; set; }

    /// <summary>
    /// Gets or sets the location where the certificate is stored.
    /// </summary>
    /// <value>
    /// The certificate store location.
    /// </value>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
    public CertificateStore CertificateStoreLocation { get; set; }

    /// <summary>
    /// Gets or sets the Certificate Thumbprint.
    /// </summary>
    /// <value>
    /// The Certificate Thumbprint property determines which certificate is intended to be installed for TLS communication.
    /// </value>
    public string CertificateThumbprint { get; set; }

    public string CertificatePublicKeyFile { get; set; }
    
    public string CertificatePrivateKeyFile { get; set; }

    /// <summary>
    /// Gets or sets the SMTP port of the gateway.
    /// </summary>
    [System.ComponentModel.DefaultValue(ServerDefaults.DefaultPort)]
    [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
    public int Port { get; set; }

    /// <summary>
    /// Gets or sets the Let's Encrypt configuration settings.
    /// </summary>
    /// <value>
    /// The Let's Encrypt configuration settings.
    /// </value>
    public LetsEncryptSettings LetsEncrypt { get; set; } = new LetsEncryptSettings
    {
        HTTP01ChallengePort = ServerDefaults.DefaultChallengePort,
        Enabled = ServerDefaults.DefaultLetsEncryptEnabled
    };

    /// <summary>
    /// Gets or sets the log level for the configuration.
    /// </summary>
    /// <value>
    /// The log level for the configuration.
    /// </value>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
    public PlatformShared.LogLevel LogLevel { get; set; }

    /// <summary>
    /// Gets or sets the Port configurations.
    /// </summary>
    /// <value>
    /// The Port configurations.
    /// </value>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public System.Collections.Generic.Dictionary<string, PortSettings> Ports { get; set; }

    /// <summary>
    /// Indicates whether the server supports binary MIME format.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
    public bool BinaryMimeSupport { get; set; }
}

/// <summary>
/// Detects the environment the program runs in.
/// </summary>
internal static class EnvironmentDetector
{
    public static readonly EnvironmentProvider Instance = new Env();

    /// <summary>
    /// Forwards to System.Environment so DetectEnvironment can be fed a different provider with
    /// fixed arguments and variables.
    /// </summary>
    private class Env : EnvironmentProvider
    {
        public string[] GetCommandLineArgs()
        {
            return System.Environment.GetCommandLineArgs();
        }

        public string GetEnvironmentVariable(string variableName)
        {
            return System.Environment.GetEnvironmentVariable(variableName);
        }
    }

    /// <summary>
    /// Detects the environment type based on the command line arguments and environment variables.
    /// </summary>
    /// <returns>The environment type.</returns>
    public static PlatformShared.EnvironmentType DetectEnvironment(this EnvironmentProvider provider, string variableName)
    {
        // A command-line argument takes precedence over the environment variable; the first
        // argument matching the prefix wins and later ones are ignored.
        var argument = provider.GetCommandLineArgs().FirstOrDefault(candidate => candidate.StartsWith(StringTable.Get(44612)));
        string value;

        if (argument != null)
        {
            // The value is the remainder after the prefix length is cut off, so an argument
            // consisting of the prefix alone gives an empty value and falls through to Productive.
            value = argument.Substring(StringTable.Get(45050).Length);
        }
        else
        {
            // Used only when no matching argument exists; a missing variable yields null.
            value = provider.GetEnvironmentVariable(variableName);
        }

        // Comparison is case-insensitive because both the argument and the variable are
        // upper-cased first; null stays null and falls through to Productive.
        value = value?.ToUpperInvariant();

        if (value == StringTable.Get(44992))
        {
            return PlatformShared.EnvironmentType.Development;
        }

        if (value == StringTable.Get(44996))
        {
            return PlatformShared.EnvironmentType.Testing;
        }

        if (value == StringTable.Get(45003))
        {
            return PlatformShared.EnvironmentType.Staging;
        }

        // Any unrecognised, empty or missing value is treated as production, so a typo in the
        // setting never selects a non-production environment.
        return PlatformShared.EnvironmentType.Productive;
    }

    /// <summary>
    /// Returns the string representation of the specified environment type.
    /// </summary>
    /// <param name="environmentType">The environment type.</param>
    /// <returns>The string representation of the environment type.</returns>
    public static string GetEnvironmentName(this PlatformShared.EnvironmentType environmentType)
    {
        switch (environmentType)
        {
            case PlatformShared.EnvironmentType.Development:
                return StringTable.Get(45009);

            case PlatformShared.EnvironmentType.Testing:
                return StringTable.Get(44588);

            case PlatformShared.EnvironmentType.Staging:
                return StringTable.Get(44554);

            case PlatformShared.EnvironmentType.Productive:
            // Productive shares the default branch, so any enum value without its own case reports
            // the production name.
            default:
                return StringTable.Get(44653);
        }
    }
}

internal static class PortValidator
{
    /// <summary>
    /// Determines whether the specified value is a valid IP port.
    /// </summary>
    /// <param name="port">The value to check.</param>
    /// <returns>True if the value is a valid IP port; otherwise, false.</returns>
    public static bool IsValidPort(int port) => port > 0 && port <= System.Net.IPEndPoint.MaxPort;
}

/// <summary>
/// Encapsulated constants for easier maintenance and readability.
/// </summary>
internal static class ServerDefaults
{
    public static string ApplicationDataPath => System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + StringTable.Get(44618);

    /// <summary>
    /// The folder of the program's configuration, users, logs and mail.
    /// </summary>
    public static string ServiceDirectory => ApplicationDataPath;

    /// <summary>
    /// The environment variables that set the environment type, the Let's Encrypt account (staging
    /// when "test") and the renewal mode (renew on every check when "test").
    /// </summary>
    public const string EnvironmentName = "GATEWAY_ENVIRONMENT";
    public const string CertificateModeKey = "GATEWAY_CERTIFICATE_MODE";
    public const string EnvironmentModeKey = "GATEWAY_MODE";

    /// <summary>
    /// Default name for the certificate file if no domain was provided.
    /// </summary>
    public static string DefaultCertificateName => StringTable.Get(44715);

    /// <summary>
    /// The friendly name of a renewed certificate's PFX.
    /// </summary>
    public static string PfxExportPath => DefaultCertificateName;

    /// <summary>
    /// The name of the private key file.
    /// </summary>
    public static string PrivateKeyFileName => StringTable.Get(44673);

    public static string StartupDelayKey => StringTable.Get(44781);

    /// <summary>
    /// The name of the certificate file.
    /// </summary>
    public static string CertificateFileName => StringTable.Get(44762);

    /// <summary>
    /// The name of the configuration file for the log rotation.
    /// </summary>
    public static string LogRotateConfigFileName => StringTable.Get(44296);

    /// <summary>
    /// The name of the logrotate setup file.
    /// </summary>
    public static string LogRotateSetupFileName => StringTable.Get(44353);

    /// <summary>
    /// Default SMTP port the gateway will be using when no other value has been configured.
    /// </summary>
    internal const int DefaultPort = 8450;
    /// <summary>
    /// Runtime copy of the constant; the constant itself must stay a compile-time value because
    /// DefaultValue attributes require one.
    /// </summary>
    public static readonly int DefaultPortValue = DefaultPort;

    /// <summary>
    /// Default port for the Let's Encrypt HTTP-01 challenge.
    /// </summary>
    internal const int DefaultChallengePort = 80;
    /// <summary>
    /// Runtime copy of the challenge port constant; attributes keep referring to the constant.
    /// </summary>
    public static readonly int DefaultChallengePortValue = DefaultChallengePort;

    /// <summary>
    /// Default state of Let's Encrypt certificate generation.
    /// </summary>
    internal const bool DefaultLetsEncryptEnabled = false;
    public static readonly bool DefaultBinaryMimeSupport = true;

    internal const bool DefaultOptionEnabled = true;

    /// <summary>
    /// Shared settings; changing them affects every serializer call that uses this instance.
    /// </summary>
    public static readonly Newtonsoft.Json.JsonSerializerSettings JsonSettings = new Newtonsoft.Json.JsonSerializerSettings
    {
        Formatting = Newtonsoft.Json.Formatting.Indented
    };
}
