// Stand-in for the Certes ACME client, which is not served here, and for the certificate
// authority behind it, which cannot be reached from here. It has only the members that
// AcmeCertificateClient, AcmeChallengeServer and ServerEnvironmentExtensions call. The authority
// lives in this process: it keeps its accounts in memory, checks each HTTP-01 challenge by
// fetching its key authorization from http://<domain>/.well-known/acme-challenge/<token> and
// comparing it, and issues the certificate for the CSR's name with its own CA key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes
{
    public enum KeyAlgorithm
    {
        RS256
    }

    public interface IKey
    {
        byte[] ToDer();
    }

    internal sealed class RsaKey(RSA rsa) : IKey
    {
        public RSA Rsa { get; } = rsa;
        public byte[] ToDer() => Rsa.ExportPkcs8PrivateKey();

        /// <summary>The JWK thumbprint (RFC 7638) that key authorizations end with.</summary>
        public string Thumbprint()
        {
            var p = Rsa.ExportParameters(false);
            var jwk = $"{{\"e\":\"{Base64Url(p.Exponent)}\",\"kty\":\"RSA\",\"n\":\"{Base64Url(p.Modulus)}\"}}";
            return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(jwk)));
        }

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static class KeyFactory
    {
        /// <summary>
        /// The algorithm argument is ignored here and every key is a new 2048-bit RSA key. In
        /// Certes, the key follows the requested algorithm, for example an elliptic-curve key for
        /// ES256.
        /// </summary>
        public static IKey NewKey(KeyAlgorithm algorithm) => new RsaKey(RSA.Create(2048));

        public static IKey FromDer(byte[] der)
        {
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(der, out _);
            return new RsaKey(rsa);
        }
    }

    public sealed class CsrInfo
    {
        public string CommonName { get; set; }
    }

    public sealed class CertificateContent(byte[] der)
    {
        public byte[] ToDer() => der;
    }

    public sealed class CertificateChain(byte[] certificate)
    {
        public CertificateContent Certificate { get; } = new CertificateContent(certificate);
    }

    public sealed class PfxBuilder(byte[] certificate, IKey key)
    {
        private readonly List<byte[]> issuers = new List<byte[]>();

        public void AddIssuer(byte[] der) => issuers.Add(der);

        public byte[] Build(string friendlyName, string password)
        {
            var collection = new X509Certificate2Collection();
            using var plain = X509CertificateLoader.LoadCertificate(certificate);
            var withKey = plain.CopyWithPrivateKey(((RsaKey)key).Rsa);
            if (OperatingSystem.IsWindows())
            {
                withKey.FriendlyName = friendlyName;
            }
            collection.Add(withKey);
            foreach (var issuer in issuers)
            {
                collection.Add(X509CertificateLoader.LoadCertificate(issuer));
            }
            return collection.Export(X509ContentType.Pkcs12, password);
        }
    }

    public static class CertificateChainExtensions
    {
        public static PfxBuilder ToPfx(this CertificateChain chain, IKey key) => new PfxBuilder(chain.Certificate.ToDer(), key);
    }

    public sealed class AcmeContext
    {
        private readonly Authority authority;

        public IKey AccountKey { get; }

        public AcmeContext(Uri directoryUri, IKey accountKey = null)
        {
            authority = Authority.For(directoryUri);
            AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.RS256);
        }

        /// <summary>
        /// The authority of this process keeps no accounts from before it started, so a stored key
        /// is taken up as its account.
        /// </summary>
        public Task Account()
        {
            authority.Register(((RsaKey)AccountKey).Thumbprint());
            return Task.CompletedTask;
        }

        /// <summary>
        /// The email is not kept in this stub. Certes sends it to the server as the account's
        /// contact.
        /// </summary>
        public Task NewAccount(string email, bool termsOfServiceAgreed)
        {
            if (!termsOfServiceAgreed)
            {
                throw new InvalidOperationException("The terms of service must be agreed to.");
            }
            authority.Register(((RsaKey)AccountKey).Thumbprint());
            return Task.CompletedTask;
        }

        public Task<IOrderContext> NewOrder(IList<string> identifiers)
        {
            return Task.FromResult<IOrderContext>(authority.NewOrder(((RsaKey)AccountKey).Thumbprint(), identifiers));
        }

        /// <summary>
        /// The reason is ignored and nothing is marked as revoked. This stub only checks that the
        /// key matches the certificate, whereas Certes asks the server to revoke the certificate.
        /// </summary>
        public Task RevokeCertificate(byte[] certificate, RevocationReason reason, IKey certificateKey)
        {
            authority.Revoke(certificate, (RsaKey)certificateKey);
            return Task.CompletedTask;
        }
    }

    /// <summary>The certificate authority of one directory address, kept in this process.</summary>
    internal sealed class Authority
    {
        private static readonly Dictionary<Uri, Authority> Authorities = new Dictionary<Uri, Authority>();
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly Uri directory;
        private readonly X509Certificate2 caCertificate;
        private readonly HashSet<string> accounts = new HashSet<string>();
        private readonly Dictionary<string, HashSet<string>> validatedDomains = new Dictionary<string, HashSet<string>>();
        private int nextId;

        private Authority(Uri directory)
        {
            this.directory = directory;
            using var caKey = RSA.Create(2048);
            var request = new CertificateRequest("CN=Stand-in ACME authority", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        }

        public static Authority For(Uri directory)
        {
            lock (Authorities)
            {
                if (!Authorities.TryGetValue(directory, out var authority))
                {
                    Authorities[directory] = authority = new Authority(directory);
                }
                return authority;
            }
        }

        public void Register(string account)
        {
            lock (accounts)
            {
                accounts.Add(account);
            }
        }

        public Uri NewLocation(string kind) => new Uri(directory, $"/acme/{kind}/{System.Threading.Interlocked.Increment(ref nextId)}");

        public OrderContext NewOrder(string account, IList<string> domains)
        {
            lock (accounts)
            {
                if (!accounts.Contains(account))
                {
                    throw new InvalidOperationException("The account does not exist.");
                }
            }
            return new OrderContext(this, domains.Select(domain => new AuthorizationContext(this, account, domain, IsValidated(account, domain))).ToList());
        }

        private bool IsValidated(string account, string domain)
        {
            lock (validatedDomains)
            {
                return validatedDomains.TryGetValue(account, out var domains) && domains.Contains(domain);
            }
        }

        /// <summary>Fetches the key authorization from the domain and compares it.</summary>
        public async Task<AcmeError> Check(string account, string domain, string token)
        {
            string expected = token + "." + account;
            try
            {
                var answer = (await Http.GetStringAsync($"http://{domain}/.well-known/acme-challenge/{token}")).Trim();
                if (answer != expected)
                {
                    return new AcmeError { Status = 403, Type = "urn:ietf:params:acme:error:unauthorized", Detail = $"The key authorization from {domain} does not match." };
                }
            }
            catch (Exception ex)
            {
                return new AcmeError { Status = 400, Type = "urn:ietf:params:acme:error:connection", Detail = ex.Message };
            }
            lock (validatedDomains)
            {
                if (!validatedDomains.TryGetValue(account, out var domains))
                {
                    validatedDomains[account] = domains = new HashSet<string>();
                }
                domains.Add(domain);
            }
            return null;
        }

        public CertificateChain Issue(CsrInfo csr, RsaKey key)
        {
            var request = new CertificateRequest("CN=" + csr.CommonName, key.Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(csr.CommonName);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7f;
            using var certificate = request.Create(caCertificate, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(90), serial);
            return new CertificateChain(certificate.RawData);
        }

        public void Revoke(byte[] der, RsaKey key)
        {
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            using var publicKey = certificate.GetRSAPublicKey();
            if (!publicKey.ExportParameters(false).Modulus.SequenceEqual(key.Rsa.ExportParameters(false).Modulus))
            {
                throw new InvalidOperationException("The key does not belong to the certificate.");
            }
        }
    }

    internal sealed class OrderContext(Authority authority, List<AuthorizationContext> authorizations) : IOrderContext
    {
        private bool issued;

        public Uri Location { get; } = authority.NewLocation("order");

        public Task<Order> Resource()
        {
            OrderStatus status = issued ? OrderStatus.Valid
                : authorizations.Any(a => a.Status == AuthorizationStatus.Invalid) ? OrderStatus.Invalid
                : authorizations.All(a => a.Status == AuthorizationStatus.Valid) ? OrderStatus.Ready
                : OrderStatus.Pending;
            return Task.FromResult(new Order { Status = status, Expires = DateTimeOffset.UtcNow.AddDays(7) });
        }

        public Task<IEnumerable<IAuthorizationContext>> Authorizations() => Task.FromResult<IEnumerable<IAuthorizationContext>>(authorizations);

        /// <summary>
        /// Only the CSR's common name goes into the certificate, as its subject and only DNS name.
        /// In Certes, the CSR also lists every identifier of the order.
        /// </summary>
        public Task<CertificateChain> Generate(CsrInfo csr, IKey key)
        {
            if (authorizations.Any(a => a.Status != AuthorizationStatus.Valid))
            {
                throw new InvalidOperationException("The order is not ready.");
            }
            if (!authorizations.Any(a => a.Domain == csr.CommonName))
            {
                throw new InvalidOperationException($"The order does not cover {csr.CommonName}.");
            }
            var chain = authority.Issue(csr, (RsaKey)key);
            issued = true;
            return Task.FromResult(chain);
        }
    }

    internal sealed class AuthorizationContext : IAuthorizationContext
    {
        private readonly ChallengeContext challenge;

        public AuthorizationContext(Authority authority, string account, string domain, bool validated)
        {
            Domain = domain;
            Location = authority.NewLocation("authz");
            challenge = new ChallengeContext(authority, account, domain, authority.NewLocation("chall"));
            Status = validated ? AuthorizationStatus.Valid : AuthorizationStatus.Pending;
            challenge.Validated += error => Status = error == null ? AuthorizationStatus.Valid : AuthorizationStatus.Invalid;
        }

        public string Domain { get; }
        public AuthorizationStatus Status { get; private set; }
        public Uri Location { get; }

        public Task<Authorization> Resource() => Task.FromResult(new Authorization { Status = Status });

        public Task<IChallengeContext> Http() => Task.FromResult<IChallengeContext>(challenge);
    }

    internal sealed class ChallengeContext(Authority authority, string account, string domain, Uri location) : IChallengeContext
    {
        private AcmeError error;

        public event Action<AcmeError> Validated;

        public Uri Location { get; } = location;
        public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        public string KeyAuthz => Token + "." + account;

        /// <summary>
        /// In Certes, Validate only asks the server to start checking and returns the challenge at
        /// once. This stub fetches and compares the key authorization before the task completes, so
        /// the authorization's status is already final afterwards.
        /// </summary>
        public async Task Validate()
        {
            error = await authority.Check(account, domain, Token);
            Validated?.Invoke(error);
        }

        public Task<Challenge> Resource() => Task.FromResult(new Challenge { Error = error });
    }
}

namespace Certes.Acme
{
    public static class WellKnownServers
    {
        public static Uri LetsEncryptV2 { get; } = new Uri("https://acme-v02.api.letsencrypt.org/directory");
        public static Uri LetsEncryptStagingV2 { get; } = new Uri("https://acme-staging-v02.api.letsencrypt.org/directory");
    }

    public interface IOrderContext
    {
        Uri Location { get; }
        Task<Order> Resource();
        Task<IEnumerable<IAuthorizationContext>> Authorizations();
        Task<CertificateChain> Generate(CsrInfo csr, IKey key);
    }

    public interface IAuthorizationContext
    {
        Uri Location { get; }
        Task<Authorization> Resource();
        Task<IChallengeContext> Http();
    }

    public interface IChallengeContext
    {
        Uri Location { get; }
        string Token { get; }
        string KeyAuthz { get; }
        Task Validate();
        Task<Challenge> Resource();
    }
}

namespace Certes.Acme.Resource
{
    public enum OrderStatus
    {
        Pending,
        Ready,
        Processing,
        Valid,
        Invalid
    }

    public enum AuthorizationStatus
    {
        Pending,
        Valid,
        Invalid,
        Deactivated,
        Expired,
        Revoked
    }

    public enum RevocationReason
    {
        Unspecified,
        KeyCompromise
    }

    public sealed class Order
    {
        public OrderStatus? Status { get; set; }
        public DateTimeOffset? Expires { get; set; }
    }

    public sealed class Authorization
    {
        public AuthorizationStatus? Status { get; set; }
    }

    public sealed class AcmeError
    {
        public int? Status { get; set; }
        public string Type { get; set; }
        public string Detail { get; set; }
    }

    public sealed class Challenge
    {
        public AcmeError Error { get; set; }
    }
}
