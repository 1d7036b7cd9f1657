/*
 * Periodically checks how long the stored certificate has left and, once 30 or fewer days remain,
 * requests a new one through AcmeCertificateClient, stores it and passes it to a callback. Start
 * runs once, only when LetsEncrypt is enabled in the database: it loads the saved account keys
 * into _challengeContext and launches RunCheckLoop without awaiting it. The loop wakes every 15
 * seconds but checks only after _nextCheck has passed. Account keys reported during a request go
 * back through OnAccountKeyChanged into the context and the database. Dispose cancels the token,
 * which ends the loop.
 */
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;

using Microsoft.AspNetCore.Hosting;

using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

public class CertificateRenewer : CertificateLoader, IDisposable // таск процесса проверки сертификата
{
    private const int RenewalThresholdDays = 30; //дней : не трогать, макс. допустимое кол-во дней до истечения сертификата, когда оставлять до обновления считается ошибкой
    private readonly AcmeClientProvider _clientProvider;
    private readonly AccountDatabase _database;
    private readonly AcmeLogger _logger;
    private ChallengeContext _challengeContext;
    private Action<X509Certificate2> _onCertificateUpdated = null; //вызывается при обновлении сертификата
    private bool _started = false; //запущен ли процесс проверки сертификата, чтобы не запустить несколько одновременно
    /// <summary>
    /// MinValue makes the first check run on the first 15-second tick.
    /// </summary>
    private DateTime _nextCheck = DateTime.MinValue.ToUniversalTime();
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

    public CertificateRenewer(AcmeClientProvider clientProvider, AccountDatabase database, AcmeLogger logger)
    {
        _clientProvider = clientProvider;
        _database = database;
        _logger = logger;
    }

    public void Start(Action<X509Certificate2> onCertificateUpdated)
    {
        // A missing LetsEncrypt section or Enabled false both return here, and _started stays
        // false, so a later call can still start the loop.
        if (_database.LetsEncrypt?.Enabled != true)
        {
            return;
        }

        // A second call returns here and keeps the callback from the first call.
        if (_started)
        {
            return;
        }

        _started = true;

        _challengeContext = new ChallengeContext()
        {
            Token = _database.LetsEncrypt.EmailAddress
        };
        // A key that is not stored adds no entry for its type in Responses.
        if (_database.LetsEncrypt.AccountPrivateKeyProduction != null)
        {
            _challengeContext.Responses.Add(AccountKeyType.Production, _database.LetsEncrypt.AccountPrivateKeyProduction);
        }
        if (_database.LetsEncrypt.AccountPrivateKeyStaging != null)
        {
            _challengeContext.Responses.Add(AccountKeyType.Staging2, _database.LetsEncrypt.AccountPrivateKeyStaging);
        }

        _onCertificateUpdated = onCertificateUpdated;

        // RunCheckLoop is async void, so Start returns once the loop reaches its first await.
        RunCheckLoop();
    }

    private void OnAccountKeyChanged(AccountKeyType keyType, byte[] key)
    {
        // The in-memory response is updated before the database, so later requests in this run use
        // the new key even if SaveAll throws.
        _challengeContext.Responses[keyType] = key;
        // Only Staging2 and Production map to database fields. Any other type throws after the
        // in-memory response has already been replaced.
        switch (keyType)
        {
            case AccountKeyType.Staging2:
                _database.LetsEncrypt.AccountPrivateKeyStaging = key;
                break;
            case AccountKeyType.Production:
                _database.LetsEncrypt.AccountPrivateKeyProduction = key;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(keyType));
        }

        _database.SaveAll();
    }

    /// <summary>
    /// With an exception, the level is ignored, and a null message falls back to the exception's
    /// own message.
    /// </summary>
    private void OnLog(PlatformShared.LogLevel level, string message, Exception exception)
    {
        if (exception != null)
        {
            LoggerExtensions.LogException(_logger, message ?? exception.Message, exception);
        }
        else
        {
            _logger.Log(level, message);
        }
    }

    private void ApplyCertificate(AcmeCertificateClient client, bool useTest)
    {
        // The PFX is only read back here, so each export gets its own random password.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

        // The flags put the private key in the machine key store, keep it after this object is
        // released, and allow it to be exported again.
        var certificate = new X509Certificate2(client.ExportPfx(ServerDefaults.PfxExportPath, password, useTest), password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        _database.SetCertificate(certificate);
        _database.SaveAll();

        // The callback runs after SaveAll, so the host gets a certificate that is already stored.
        _onCertificateUpdated?.Invoke(certificate);
    }

    private async void RunCheckLoop()
    {
        try
        {
            // "test" in any letter case selects staging. Any other value, or an unset variable,
            // selects production.
            var useTest = (EnvironmentDetector.Instance.GetEnvironmentVariable(ServerDefaults.CertificateModeKey)?.ToLowerInvariant() == "test");
            LoggerExtensions.LogInformation(_logger, "CertificateCheck: useTest = " + (useTest ? "ТЕСТОВОГО" : "ПРОИЗВОДСТВЕННОГО") + " сертификата");

            {
                var delayValue = EnvironmentDetector.Instance.GetEnvironmentVariable(ServerDefaults.StartupDelayKey);
                if (delayValue != null)
                {
                    // Non-numeric, zero or negative values skip the delay. The value is taken as
                    // milliseconds. Cancelling during this wait ends the loop through the outer
                    // catch.
                    if (int.TryParse(delayValue, out var startupDelay))
                    {
                        if (startupDelay > 0)
                        {
                            LoggerExtensions.LogInformation(_logger, $"CertificateCheck: startup delay ({startupDelay})...");
                            await Task.Delay(startupDelay, _cancellation.Token);
                        }
                    }
                }
            }

            while (true)
            {
                try
                {
                    await Task.Delay(15000, _cancellation.Token);

                    // For example, after a check at 08:00, every tick until 20:00 continues here,
                    // so checks happen about every 12 hours, accurate to 15 seconds.
                    if (_nextCheck > DateTime.UtcNow)
                    {
                        continue;
                    }

                    LoggerExtensions.LogInformation(_logger, "CertificateCheck: start " + _database.Domain);

                    var daysRemainingBeforeRenewal = GetDaysUntilExpiration();
                    // For example, 31 days skips renewal and 30 renews. The -1 returned in test
                    // mode renews on every check.
                    if (daysRemainingBeforeRenewal > RenewalThresholdDays)
                    {
                        LoggerExtensions.LogInformation(_logger, $"CertificateCheck {_database.Domain}: днев до истечения: {daysRemainingBeforeRenewal}, обновление не требуется!");
                    }
                    else
                    {
                        LoggerExtensions.LogInformation(_logger, $"CertificateCheck {_database.Domain}: днев до истечения: {daysRemainingBeforeRenewal}, обновляем!");

                        LoggerExtensions.LogInformation(_logger, "CertificateCheck: запрос " + (useTest ? "ТЕСТОВОГО" : "ПРОИЗВОДСТВЕННОГО") + " сертификата");
                        var client = await AcmeCertificateClient.ObtainCertificateAsync(
                            _clientProvider,
                            null,
                            useTest ? AccountKeyType.Staging2 : AccountKeyType.Production, _challengeContext,
                            new AccountCacheCallback(OnAccountKeyChanged),
                            new LogCallback(OnLog),
                            _database.LetsEncrypt.HTTP01ChallengePort, _database.LetsEncrypt.Hostname);
                        // When client is null, nothing is applied, yet _nextCheck still moves 12
                        // hours ahead.
                        if (client != null)
                        {
                            LoggerExtensions.LogInformation(_logger, "CertificateCheck: получили ответ, обновляем в памяти и БД");
                            ApplyCertificate(client, useTest);

                            LoggerExtensions.LogInformation(_logger, "CertificateCheck: обновили в памяти и БД");
                        }
                    }

                    // This is reached only when nothing threw. After a failure, _nextCheck is
                    // unchanged, so the check is retried on the next 15-second tick.
                    _nextCheck = DateTime.UtcNow.AddHours(12);
                }
                catch (OperationCanceledException)
                {
                    // Rethrowing lets cancellation get past the catch-all below and reach the
                    // outer handler, which ends the loop.
                    throw;
                }
                catch (Exception ex)
                {
                    // логируем исключение
                    LoggerExtensions.LogException(_logger, "CertificateCheck: ошибка", ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // отмена задачи
        }
    }

    private int GetDaysUntilExpiration()
    {
        var mode = EnvironmentDetector.Instance.GetEnvironmentVariable(ServerDefaults.EnvironmentModeKey)?.ToLowerInvariant();

        // This reads EnvironmentModeKey, not the CertificateModeKey used for staging. Test mode
        // returns -1 without touching the stored certificate.
        if (mode == "test")
        {
            LoggerExtensions.LogInformation(_logger, "CertificateCheck: МЫ В ТЕСТВОМ РЕЖИМЕ - НАМ НЕ НУЖНО ПРОВЕРЯТЬ ИСТЕЧЕНИЯ СВОЕГО СЕРТИФИКАТА");
            return -1;
        }

        var cert = _database.GetCertificate() ?? throw new InvalidOperationException("CertificateCheck: сертификат не загружен");
        LoggerExtensions.LogInformation(_logger, $"CertificateCheck: конечная дата сертификата: {cert.NotAfter.ToLocalTime()}");

        // The cast truncates, so 30.9 days becomes 30 and triggers renewal. An expired certificate
        // gives a negative count.
        return (int)(cert.NotAfter - DateTime.Now).TotalDays;
    }

    public void Dispose()
    {
        // Only the two Task.Delay calls observe this token. A certificate request already in
        // progress runs to the end, and the loop stops at its next delay.
        _cancellation.Cancel();
    }
}
