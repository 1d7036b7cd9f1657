/*
 * Authenticates HTTP Basic credentials against the account database. The Authorization header is
 * parsed and base64-decoded into a user name and password. Any parse or decode error ends in the
 * same generic failure as a wrong password, so the response does not reveal which step failed. On
 * success the ticket carries UserID and UserName claims, with UserName as the name claim type. The
 * decoded bytes and the password bytes are cleared once they are no longer needed.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

/// <summary>
/// Authenticates a request before passing it on to the real endpoint
/// </summary>
public class BasicAuthHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly AccountDatabase accountDatabase;

    private const string FailureMessage = "Authentication information is missing or invalid";

    public BasicAuthHandler(AccountDatabase database,
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory loggerFactory,
        UrlEncoder encoder)
        : base(options, loggerFactory, encoder)
    {
        accountDatabase = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Handles an Authenication request for the scheme by looking up the account
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.ContainsKey("Authorization"))
        {
            return Task.FromResult(AuthenticateResult.Fail(FailureMessage));
        }

        string userName;
        byte[] password;
        try
        {
            // Parse throws on a malformed header, and the catch below turns that into a failure
            // result.
            var header = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(Request.Headers["Authorization"]);
            if (header == null || String.IsNullOrEmpty(header.Parameter))
            {
                return Task.FromResult(AuthenticateResult.Fail(FailureMessage));
            }

            // Invalid base64 throws here and is handled by the same catch.
            var credentialBytes = Convert.FromBase64String(header.Parameter);
            // Only the first colon separates the user name, so a password may contain colons.
            var credentials = Encoding.UTF8.GetString(credentialBytes).Split(':', 2);
            ByteArrayStreamExtensions.ClearBytes(credentialBytes);

            // With no colon the split yields one element, so "alice" gives ["alice"] and fails
            // here, while "alice:" gives an empty password.
            if (credentials.Length != 2)
            {
                return Task.FromResult(AuthenticateResult.Fail(FailureMessage));
            }

            userName = credentials[0];
            password = Encoding.UTF8.GetBytes(credentials[1]);
        }
        catch
        {
            return Task.FromResult(AuthenticateResult.Fail(FailureMessage));
        }

        try
        {
            // An unknown user and a wrong password take the same failure path.
            var account = accountDatabase.GetMSAUser(userName);
            if (account == null || !account.VerifyPassword(password))
            {
                return Task.FromResult(AuthenticateResult.Fail(FailureMessage));
            }

            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(new Claim[]
            {
                new Claim("UserID", account.ID),
                new Claim("UserName", account.Name)
            }, Scheme.Name, "UserName", ClaimTypes.Role)), Scheme.Name)));
        }
        finally
        {
            // Runs on every outcome of the lookup, including exceptions, so the password bytes are
            // always wiped.
            ByteArrayStreamExtensions.ClearBytes(password);
        }
    }
}
