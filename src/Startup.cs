/*
 * Sets up the ASP.NET Core host. ConfigureServices registers MVC with Newtonsoft JSON, a
 * basic-auth scheme and singleton services, and Configure builds the request pipeline and hooks
 * graceful shutdown. When the app stops, OnApplicationStopping disposes the CertificateLoader if
 * it resolves as disposable and marks each listed host disposed. It then starts request draining
 * and polls both request counters until they reach zero.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using System;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Threading;
using System.Linq;

public class Startup
{
    private readonly IConfiguration configuration;

    public Startup(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public IConfiguration Configuration => configuration;

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddMvc().AddNewtonsoftJson();
        // Naming this scheme as the default makes UseAuthentication run BasicAuthHandler on every
        // request; null options leaves the handler options at their defaults.
        services.AddAuthentication(Platform.AuthenticationScheme).AddScheme<AuthenticationSchemeOptions, BasicAuthHandler>(Platform.AuthenticationScheme, null);
        services.AddSingleton<ConfigurationService, PortsProvider>();
        services.AddSingleton<IAccountStore, AccountRepository>();
        services.AddSingleton<IMailboxMaintenanceService, StoreProxy>();
        services.AddSingleton<ICredentialRepository, CredentialStore>();
    }

    private void OnApplicationStopping(AcmeLogger hostLog, IServiceProvider provider)
    {
        var server = provider.GetService<CertificateLoader>() as IDisposable;
        server?.Dispose();

        foreach (var listener in WebHostLauncher.Hosts)
        {
            hostLog.LogInformation("Terminating server [{Value}]", PairFactory.Create("Value", listener.ProtocolName));
            listener.MarkDisposed();
        }

        DrainingRequestFilter.StartDraining();

        var totalWaiting = 0;
        // The first pass sleeps only if the filter already reports requests, since totalWaiting
        // starts at 0. Example: 0 filter requests and hosts summing to 3 gives no sleep and
        // totalWaiting = 3, so the next pass logs, sleeps 250 ms and re-sums. The loop exits only
        // when both counts are zero.
        do
        {
            if (totalWaiting != 0 || DrainingRequestFilter.ActiveRequestCount != 0)
            {
                if (totalWaiting != 0) hostLog.LogDebug($"{totalWaiting} processing thread(s) to complete");
                if (DrainingRequestFilter.ActiveRequestCount != 0) hostLog.LogDebug($"{DrainingRequestFilter.ActiveRequestCount} web request(s) to complete");
                Thread.Sleep(250);
            }
            totalWaiting = WebHostLauncher.Hosts.Sum(l => l.ActiveRequests);
        }
        while (totalWaiting > 0 || DrainingRequestFilter.ActiveRequestCount > 0);

        hostLog.LogInformation("Server has shut down");
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime lifetime, DeviceInfo deviceInfo, IFileSystem fileSystem)
    {
        var hostLog = app.ApplicationServices.GetService<AcmeLogger>();
        // The callback blocks in its wait loop, so stopping does not complete until in-flight
        // requests finish.
        lifetime.ApplicationStopping.Register(() => OnApplicationStopping(hostLog, app.ApplicationServices));
        // Setting Cancel keeps the process alive after Ctrl+C, so the stopping callback can drain
        // requests instead of being cut off.
        Console.CancelKeyPress += (o, e) => { lifetime.StopApplication(); e.Cancel = true; };

        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseHsts();
        }
        // Routing comes before authentication and authorization so they can see the matched
        // endpoint.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        // UseDefaultFiles only rewrites the path, so it has to come before UseStaticFiles.
        app.UseDefaultFiles();
        var staticFileOption = new StaticFileOptions()
        {
            OnPrepareResponse = context => { context.Context.Response.Headers.XFrameOptions = "DENY"; }
        };
        app.UseStaticFiles(staticFileOption);
        // The report path gets the same DENY frame header, and its files are built once when the
        // pipeline is configured.
        app.UseFileServer(new FileServerOptions
        {
            RequestPath = "/MSG_Gateway/report",
            FileProvider = new ResourceFileProvider(LocalizationExport.BuildResources(env, deviceInfo, fileSystem)),
            StaticFileOptions = {
                OnPrepareResponse = staticFileOption.OnPrepareResponse
            }
        });
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapDefaultControllerRoute();
        });
    }
}
