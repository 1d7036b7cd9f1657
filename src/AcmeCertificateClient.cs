/*
 * Obtains a TLS certificate through the ACME protocol using the Certes library, driven entirely by
 * the static ObtainCertificateAsync. It loads or creates an account key and places an order for
 * the domains. Unless the order is already ready, it collects HTTP-01 challenges, runs a challenge
 * server while asking the server to validate them, and polls authorizations until all are valid.
 * It then generates a fresh key and finalizes the order, keeping the chain and key for ExportPfx
 * and RevokeCertificateAsync. The instance methods share state through fields that are filled one
 * step at a time, so they only work in that call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using LetsEncrypt.Texts;
using PlatformShared;


// ReSharper disable once CheckNamespace
public sealed class AcmeCertificateClient
{
    /// <summary>
    /// Picks the server URI and is also the key under which the account key is cached in the
    /// context's Responses.
    /// </summary>
    private readonly AccountKeyType _environment;
    private readonly ChallengeContext _context;
    private readonly LogCallback _log;
    private readonly List<string> _domains;

    /// <summary>
    /// Set by InitializeAccountAsync; every later ACME call goes through it, so the account must be
    /// initialized first.
    /// </summary>
    private AcmeContext _acme;
    private IOrderContext _order;
    private IEnumerable<IAuthorizationContext> _authorizations;
    /// <summary>
    /// Filled only by LoadChallengesAsync; stays null when the order was already Ready, because
    /// that step is then skipped.
    /// </summary>
    private List<IChallengeContext> _challenges;
    /// <summary>
    /// Set together with _certificateKey by FinalizeOrderAsync; ExportPfx and
    /// RevokeCertificateAsync need both.
    /// </summary>
    private CertificateChain _certificateChain;
    private IKey _certificateKey;

    private AcmeCertificateClient(
        AccountKeyType environment,
        LogCallback log,
        ChallengeContext context,
        params string[] domains)
    {
        if (context is null)
        {
            throw new ArgumentNullException(StringTable.Get(38530));
        }
        
        _environment = environment;
        _log = log;
        _context = context;
        // A null domains array leaves an empty list, but FinalizeOrderAsync reads _domains[0], so
        // at least one domain is needed.
        _domains = new List<string>();

        if (domains != null)
        {
            _domains.AddRange(domains);
        }
    }

    public static async Task<AcmeCertificateClient> ObtainCertificateAsync(
        AcmeClientProvider provider,
        IProgress<string> progress,
        AccountKeyType environment,
        ChallengeContext context,
        AccountCacheCallback cacheCallback,
        LogCallback log,
        int port,
        string domain)
    {
        // Any exception from the whole flow is logged and reported in the catch below and becomes
        // a null result, the same result as a failed challenge.
        try
        {
            var client = new AcmeCertificateClient(environment, log, context, domain);
            await client.InitializeAccountAsync(progress, cacheCallback);
            var orderStatus = await client.PlaceOrderAsync(progress);
            // A Ready order already has valid authorizations, so challenges are skipped and the
            // flow goes straight to finalization.
            if (orderStatus == OrderStatus.Ready)
            {
                log?.Invoke(LogLevel.Information, StringTable.Get(43828));
            }
            else
            {
                await client.LoadChallengesAsync(progress);
                progress?.Report(string.Format(LetsEncryptResources.StartingChallengeServer, port));

                log?.Invoke(LogLevel.Information, StringTable.Get(43892));
                // The client itself is passed along with its challenges so the server can call
                // GetKeyAuthorization; the using block disposes what it returns once polling ends.
                using (provider.StartChallengeServer(port, progress, client._challenges, client))
                {
                    await client.ValidateChallengesAsync(progress);
                    progress?.Report(LetsEncryptResources.WaitingForValidation);
                    // Polls every five seconds with no upper bound. It returns null on the first
                    // authorization in a terminal failure state and breaks only when every status
                    // is Valid; for example, Valid plus Pending makes another round, while an
                    // empty authorization list passes All at once.
                    while (true)
                    {
                        await Task.Delay(5000);
                        var statuses = new List<AuthorizationStatus>();
                        foreach (var authorization in client._authorizations)
                        {
                            var resource = await authorization.Resource();
                            // A missing status becomes the enum's default value instead of
                            // throwing.
                            var status = resource.Status.GetValueOrDefault();
                            if (status is AuthorizationStatus.Deactivated or 
                                AuthorizationStatus.Expired or 
                                AuthorizationStatus.Invalid or 
                                AuthorizationStatus.Revoked)
                            {
                                // The HTTP challenge is fetched again only to read its error
                                // details for the failure message.
                                var challenge = await authorization.Http();
                                var challengeResource = await challenge.Resource();
                                var message = string.Format(LetsEncryptResources.ChallengeFailed,
                                                            challenge.Location.ToString(),
                                                            challengeResource.Error?.Status.ToString(),
                                                            challengeResource.Error?.Type,
                                                            challengeResource.Error?.Detail);
                                progress?.Report(message);
                                log?.Invoke(LogLevel.Error, message);
                                return null;
                            }

                            statuses.Add(status);
                        }

                        if (statuses.All(s => s == AuthorizationStatus.Valid))
                        {
                            break;
                        }
                    }

                    progress?.Report(LetsEncryptResources.ChallengesValid);
                    log?.Invoke(LogLevel.Information, StringTable.Get(43949));
                }
            }

            await client.FinalizeOrderAsync(progress);
            return client;
        }
        catch (Exception ex)
        {
            log?.Invoke(LogLevel.Error, null, ex);
            progress?.Report(string.Format(LetsEncryptResources.CertificateRequestFailed, ex.Message));
            return null;
        }
    }

    private async Task InitializeAccountAsync(IProgress<string> progress, AccountCacheCallback cacheCallback)
    {
        var serviceUri = ServerEnvironmentExtensions.ToServerUri(_environment);
        
        // A cached DER account key for this environment reuses the existing account, and Account()
        // binds the context to it.
        if (_context.Responses.TryGetValue(_environment, out var accountKey))
        {
            progress?.Report(string.Format(LetsEncryptResources.UsingExistingAccount, _environment == AccountKeyType.Production ? StringTable.Get(38600) : StringTable.Get(38592)));
            _log?.Invoke(LogLevel.Information, StringTable.Get(38613)+_context.Token+StringTable.Get(38197)+serviceUri);
            _acme = new AcmeContext(serviceUri, KeyFactory.FromDer(accountKey));
            await _acme.Account();
        }
        else
        {
            progress?.Report(string.Format(LetsEncryptResources.CreatingAccount, _environment == AccountKeyType.Production ? StringTable.Get(38600) : StringTable.Get(38592)));
            _log?.Invoke(LogLevel.Information, StringTable.Get(38200)+_context.Token+StringTable.Get(38271)+serviceUri);
            _acme = new AcmeContext(serviceUri);
            // The context token is sent as the account contact, with the terms of service
            // accepted.
            await _acme.NewAccount(_context.Token, true);

            accountKey = _acme.AccountKey.ToDer();
            // The new key is stored in the context and given to the cache callback, so a later run
            // for the same environment takes the branch above.
            _context.Responses[_environment] = accountKey;
            cacheCallback?.Invoke(_environment, accountKey);
        }
    }

    private async Task<OrderStatus> PlaceOrderAsync(IProgress<string> progress)
    {
        progress?.Report(string.Format(LetsEncryptResources.PlacingOrder, string.Join(StringTable.Get(37960), _domains)));
        _log?.Invoke(LogLevel.Information, StringTable.Get(37965)+string.Join(StringTable.Get(37960), _domains));
        _order = await _acme.NewOrder(_domains);

        var order = await _order.Resource();

        _log?.Invoke(LogLevel.Information, StringTable.Get(38068)
                                   + _order.Location
                                   + StringTable.Get(38046)
                                   + order.Expires
                                   + StringTable.Get(38122)
                                   + order.Status);
        // A null status counts as Pending, which sends the caller down the challenge path.
        return order.Status ?? OrderStatus.Pending; 
    }

    private async Task LoadChallengesAsync(IProgress<string> progress)
    {
        progress?.Report(LetsEncryptResources.LoadingChallenges);
        _log?.Invoke(LogLevel.Information, StringTable.Get(38213)+_order.Location);
        _authorizations = await _order.Authorizations();
        _challenges = new List<IChallengeContext>();
        
        foreach (var authorization in _authorizations)
        {
            _log?.Invoke(LogLevel.Information, StringTable.Get(38273)+authorization.Location);
            // Only the HTTP-01 challenge is used; an authorization without one aborts loading with
            // an exception.
            var challenge = await authorization.Http();

            if (challenge is null)
            {
                throw new InvalidOperationException(StringTable.Get(38342)+authorization.Location + StringTable.Get(37904));
            }

            _log?.Invoke(LogLevel.Information, StringTable.Get(37906)+challenge.Location + StringTable.Get(37958));
            _challenges.Add(challenge);
        }
    }
    
    public string GetKeyAuthorization(string token)
    {
        // Matches a token received by the challenge server against the loaded challenges; an
        // unknown token gives null. It relies on _challenges having been filled by
        // LoadChallengesAsync.
        return _challenges.FirstOrDefault(challenge => challenge.Token == token)?.KeyAuthz;
    }

    private async Task ValidateChallengesAsync(IProgress<string> progress)
    {
        progress?.Report(LetsEncryptResources.ValidatingChallenges);
        _log?.Invoke(LogLevel.Information, StringTable.Get(38134));
        
        foreach (var challenge in _challenges)
        {
            // Asks the server to check each challenge in turn; the outcome is read later by the
            // polling loop in ObtainCertificateAsync.
            await challenge.Validate();
        }
    }
    
    private async Task FinalizeOrderAsync(IProgress<string> progress)
    {
        progress?.Report(LetsEncryptResources.FinalizingOrder);
        _log?.Invoke(LogLevel.Information, StringTable.Get(44004)+string.Join(StringTable.Get(43984), _domains));
        
        // A new RSA key is made for each finalization, separate from the account key, and is kept
        // for export and revocation.
        _certificateKey = KeyFactory.NewKey(KeyAlgorithm.RS256);
        
        // Only the first domain becomes the CSR common name.
        var csr = new CsrInfo
                  {
                      CommonName = _domains[0]
                  };

        // Sends the CSR to finalize the order and downloads the issued chain.
        _certificateChain = await _order.Generate(csr, _certificateKey);
    }

    public byte[] ExportPfx(string friendlyName, string password, bool includeIssuer)
    {
        // Requires FinalizeOrderAsync to have run; the PFX pairs the stored chain with the
        // certificate key.
        var builder = _certificateChain.ToPfx(_certificateKey);
        if (includeIssuer)
        {
            // The issuer certificate comes from a resource embedded in this assembly and is read
            // whole into bytes.
            using (var stream = GetType().Assembly.GetManifestResourceStream(StringTable.Get(38538)))
            {
                builder.AddIssuer(stream.ToByteArray());
            }
        }
        return builder.Build(friendlyName, password);
    }
    
    public async Task RevokeCertificateAsync(RevocationReason reason)
    {
        if (_certificateChain == null || _certificateKey == null)
        {
            throw new InvalidOperationException(StringTable.Get(43989));
        }

        // The leaf certificate is revoked with a request signed by the certificate key rather than
        // the account key.
        await _acme
              .RevokeCertificate(_certificateChain.Certificate.ToDer(), reason, _certificateKey);
    }
}
