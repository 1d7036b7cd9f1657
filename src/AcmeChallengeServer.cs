/*
 * Serves ACME HTTP-01 challenge responses by running a temporary Kestrel web host on the given
 * port. Every request that reaches the host is answered by looking up its last path segment
 * through the certificate client's key-authorization lookup, and unknown tokens get a 404. The
 * host starts as soon as it is wrapped in RunningHost and keeps serving until the returned object
 * is disposed, so the caller must hold it for as long as the ACME server may probe the tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Builder;

using Certes;
using Certes.Acme;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Certificate handler
/// </summary>
internal sealed class AcmeChallengeServer : AcmeClientProvider
{
    protected readonly AcmeLogger Logger;

    public AcmeChallengeServer(AcmeLogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// Create and hold a kestrel engine in the 'using' to provide
    /// responses to the ACME servers challenge requests at runtime.
    /// </summary>
    public IDisposable StartChallengeServer(int listenPort, IProgress<string> progress, IEnumerable<IChallengeContext> challenges, AcmeCertificateClient certificateClient)
    {
        var listen = new List<string>();
        
        foreach(var challenge in challenges)
        {
          // Builds one URL per challenge token on the listen port.
          listen.Add($"http://0.0.0.0:{listenPort}/.well-known/acme-challenge/{challenge.Token}");
        }

        return new RunningHost(
          WebHost.CreateDefaultBuilder()
            .UseUrls(listen.ToArray())
            .UseKestrel(options =>
            {
                // Listens on every IP address at listenPort and leaves the Server header off
                // responses.
                options.ListenAnyIP(listenPort);
                options.AddServerHeader = false;
            })
            .Configure(app =>
            {
                app.Run(async context =>
                {
                    // Whatever follows the last slash is the token, so
                    // "/.well-known/acme-challenge/abc" looks up "abc", and a trailing slash
                    // yields an empty string.
                    var path = context.Request.Path.Value.Split('/').Last();

                    LoggerExtensions.LogDebug(Logger, $"Certes: Request for token {path} received");
                    var text = certificateClient.GetKeyAuthorization(path);
                    if (text != null)
                    {
                        LoggerExtensions.LogDebug(Logger, $"Certes: Request for token {path} fulfilled");
                        await context.Response.BodyWriter.WriteAsync(System.Text.Encoding.ASCII.GetBytes(text));
                    }
                    else
                    {
                        LoggerExtensions.LogDebug(Logger, $"Certes: Request for token {path} rejected");
                        // The status is set before the body is written, because writing the body
                        // starts the response.
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                      await context.Response.BodyWriter.WriteAsync(System.Text.Encoding.ASCII.GetBytes("Unknown acme-challenge"));
                    }
                });
            })
          .Build());
    }

    /// <summary>
    /// Use kestrell in order to handle acme challenge requests.
    /// </summary>
    private class RunningHost : IDisposable
    {
        private readonly IWebHost webHost;
        
        /// <summary>
        /// Kick off async, ignoring the task
        /// </summary>
        public RunningHost(IWebHost host)
        {
            webHost = host;
            // The RunAsync task is not awaited, so the constructor returns while the host keeps
            // serving in the background.
            host.RunAsync();
        }
        
        public void Dispose()
        {
            // Blocks until the host has stopped before releasing it.
            webHost.StopAsync().Wait();
            webHost.Dispose();
        }
    }
}
