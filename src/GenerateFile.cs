/*
 * Configures the web host and builds, at startup, an in-memory set of per-culture localization
 * files that are served next to static content. ConfigureServices registers MVC, one
 * authentication scheme and four singletons. Configure sets up shutdown handling and the
 * middleware order, then calls LocalizationFileBuilder.BuildLocalizationFiles once and hands its
 * name-to-bytes map to a MemoryFileProvider. When the application is stopping, ShutDownGracefully
 * cancels pending downloads and blocks until both the downloads' pending counts and the active
 * request count reach zero.
 */
using System.Linq;
using Microsoft.AspNetCore.Hosting;

public class Startup
{
    /// <summary>
    /// Injected configuration, kept only so the Configuration property can expose it.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;

    public Startup(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public Microsoft.Extensions.Configuration.IConfiguration Configuration => configuration;

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        var mvcBuilder = Microsoft.Extensions.DependencyInjection.MvcCoreMvcBuilderExtensions.SetCompatibilityVersion(Microsoft.Extensions.DependencyInjection.MvcServiceCollectionExtensions.AddMvc(services), Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_2_1);
        // The scheme name passed to AddAuthentication and to AddScheme is the same string, so
        // LocalAuthenticationHandler is the default scheme for every request.
        Microsoft.Extensions.DependencyInjection.AuthenticationServiceCollectionExtensions.AddAuthentication(services, StringTable.Get(7514))
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, LocalAuthenticationHandler>(StringTable.Get(7514), null);
        // Each of these four services is registered as a singleton, so one instance is shared by
        // all requests for the life of the process.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDownloadTracker, DownloadTracker>(services);
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IFileWatcher, FileWatcher>(services);
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IResourceProvider, ResourceProvider>(services);
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IPageLoader, PageLoader>(services);
    }

    /// <summary>
    /// Runs on the ApplicationStopping callback and blocks that callback until outstanding work
    /// drains.
    /// </summary>
    private void ShutDownGracefully(ServerLog logger)
    {
        // Each pending download is logged with its Id and then cancelled before the wait loop
        // starts.
        foreach (var download in PendingDownloads.Items)
        {
            ServerLogExtensions.LogEvent(logger, StringTable.Get(7526), LogFields.Field(StringTable.Get(7568), download.Id));
            download.Cancel();
        }

        // ActiveRequestCounter.BeginShutdown is called before the loop, which then polls
        // ActiveRequestCounter.CurrentCount.
        ActiveRequestCounter.BeginShutdown();
        int pending = 0;
        // On the first pass pending is still 0, so the loop sleeps only if requests are active;
        // pending is then summed. If both are already 0, the loop exits after one pass without
        // sleeping.
        do
        {
            if (pending != 0 || ActiveRequestCounter.CurrentCount != 0)
            {
                if (pending != 0)
                {
                    ServerLogExtensions.LogStatus(logger, string.Format(StringTable.Get(7810), pending));
                }

                if (ActiveRequestCounter.CurrentCount != 0)
                {
                    ServerLogExtensions.LogStatus(logger, string.Format(StringTable.Get(7865),
                        ActiveRequestCounter.CurrentCount));
                }

                // Polls every 250 ms and logs both counts on each wait, with no upper limit on
                // total wait time.
                System.Threading.Thread.Sleep(250);
            }

            pending = PendingDownloads.Items.Sum(download => download.PendingCount);
        } while (pending > 0 || ActiveRequestCounter.CurrentCount > 0);

        ServerLogExtensions.LogEvent(logger, StringTable.Get(7913));
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IHostingEnvironment env, Microsoft.AspNetCore.Hosting.IApplicationLifetime applicationLifetime, ApplicationEnvironment environment, FileAccessor fileSystem)
    {
        // Consistently notify server of stopping
        var logger = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<ServerLog>(app.ApplicationServices);
        // The logger is captured once here and reused by the shutdown callback.
        applicationLifetime.ApplicationStopping.Register(() => ShutDownGracefully(logger));
        System.Console.CancelKeyPress += (sender, e) =>
        {
            applicationLifetime.StopApplication();
            // Setting Cancel keeps Ctrl+C from ending the process at once; StopApplication instead
            // triggers ApplicationStopping and so the graceful shutdown.
            e.Cancel = true;
        };
        // Development hosts get the developer exception page; any other environment gets HSTS
        // instead.
        if (env.IsDevelopment())
        {
            Microsoft.AspNetCore.Builder.DeveloperExceptionPageExtensions
                .UseDeveloperExceptionPage(app);
        }
        else
        {
            Microsoft.AspNetCore.Builder.HstsBuilderExtensions.UseHsts(app);
        }

        // Authentication is added before the file middleware, so static and localization file
        // requests also pass through it.
        Microsoft.AspNetCore.Builder.AuthAppBuilderExtensions.UseAuthentication(app);

        // UseDefaultFiles only rewrites the request path to a default document, so it has to run
        // before UseStaticFiles to take effect.
        Microsoft.AspNetCore.Builder.DefaultFilesExtensions.UseDefaultFiles(app);
        Microsoft.AspNetCore.Builder.StaticFileExtensions.UseStaticFiles(app,
            new Microsoft.AspNetCore.Builder.StaticFileOptions
            {
                OnPrepareResponse = context => context.Context.Response.Headers.Add(StringTable.Get(7717),
                    StringTable.Get(7733))
            });

        // The localization files are built once, synchronously, during Configure; changes to
        // resources or templates show up only after a restart, and a missing default template
        // stops startup here.
        Microsoft.AspNetCore.Builder.FileServerExtensions.UseFileServer(app,
            new Microsoft.AspNetCore.Builder.FileServerOptions
            {
                RequestPath = StringTable.Get(7726),
                FileProvider = new MemoryFileProvider(
                    LocalizationFileBuilder.BuildLocalizationFiles(env,
                        environment,
                        fileSystem))
            });
        // MVC comes last, so it sees only requests that no file middleware handled.
        Microsoft.AspNetCore.Builder.MvcApplicationBuilderExtensions.UseMvc(app);
    }
}

public class LocalizationFileBuilder
{
    /// <summary>
    /// Replaces every occurrence of one fixed substring in a resource text before it is serialized;
    /// text must not be null.
    /// </summary>
    private static string PrepareText(string text)
    {
        return text.Replace(StringTable.Get(7728),
            StringTable.Get(7757));
    }

    /// <summary>
    /// Returns a map of file name to UTF-8 bytes: one culture list, plus a JSON text file and a
    /// wrapped template for each culture.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, byte[]> BuildLocalizationFiles(Microsoft.AspNetCore.Hosting.IHostingEnvironment env,
        ApplicationEnvironment environment,
        FileAccessor fileSystem)
    {
        // Seventeen culture entries; the collection initializer throws ArgumentException at
        // startup if two keys are equal.
        System.Collections.Generic.Dictionary<string, string> cultures = new System.Collections.Generic.Dictionary<string, string>
        {
            {
                StringTable.Get(7748), StringTable.Get(7774)
            },
            {
                StringTable.Get(7761), StringTable.Get(7787)
            },
            {
                StringTable.Get(7806), StringTable.Get(7803)
            },
            {
                StringTable.Get(7793), StringTable.Get(8075)
            },
            {
                StringTable.Get(8064), StringTable.Get(8090)
            },
            {
                StringTable.Get(8080), StringTable.Get(8106)
            },
            {
                StringTable.Get(8098), StringTable.Get(8124)
            },
            {
                StringTable.Get(8116), StringTable.Get(8113)
            },
            {
                StringTable.Get(8138), StringTable.Get(8132)
            },
            {
                StringTable.Get(8155), StringTable.Get(8149)
            },
            {
                StringTable.Get(8171), StringTable.Get(8165)
            },
            {
                StringTable.Get(8187), StringTable.Get(8181)
            },
            {
                StringTable.Get(7950), StringTable.Get(7944)
            },
            {
                StringTable.Get(7965), StringTable.Get(7959)
            },
            {
                StringTable.Get(7976), StringTable.Get(7970)
            },
            {
                StringTable.Get(7988), StringTable.Get(8014)
            },
            {
                StringTable.Get(8005), StringTable.Get(8031)
            }
        };

        var files = new System.Collections.Generic.Dictionary<string, byte[]>();
        var cultureListName = StringTable.Get(8022);
        // The whole cultures dictionary is serialized as a JSON object and stored under one fixed
        // file name.
        var cultureList =
            System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(cultures));
        files.Add(cultureListName, cultureList);

        // Only public properties of type string on the Localization class are treated as text
        // keys.
        var properties = typeof(Host.Web.Texts.Localization).GetProperties()
            .Where(property => property.PropertyType == typeof(string)).ToArray();
        var folder = fileSystem.Combine(env.ContentRootPath,
            StringTable.Get(8032));
        var defaultTemplatePath = fileSystem.Combine(folder,
            StringTable.Get(8056));
        // The default template is checked once before the loop because it is the fallback for
        // every culture without its own template.
        if (!fileSystem.Exists(defaultTemplatePath))
        {
            throw new System.IO.FileNotFoundException(
                StringTable.Get(6278), defaultTemplatePath);
        }

        foreach (var entry in cultures)
        {
            var cultureName = entry.Key;
            // The CultureInfo constructor throws for a null name or one it does not recognize,
            // which would abort startup.
            var culture = new System.Globalization.CultureInfo(cultureName);
            var texts = new System.Collections.Generic.Dictionary<string, string>();
            // This entry uses culture.Name, the normalized culture name, while the other
            // per-culture names below use the dictionary key as written.
            texts.Add(StringTable.Get(6312),
                environment.BaseAddress + StringTable.Get(6335) +
                culture.Name + StringTable.Get(6327) +
                ScriptConstants.Version +
                StringTable.Get(6349) +
                ScriptConstants.Hash +
                StringTable.Get(6363));
            texts.Add(StringTable.Get(6387),
                StringTable.Get(6153) + cultureName +
                StringTable.Get(6166));
            // A property named like either of the two preset keys would make Add throw. Each
            // property's text is looked up in the current culture, with the ResourceManager's
            // usual fallback to parent cultures.
            foreach (var property in properties)
            {
                texts.Add(property.Name,
                    PrepareText(
                        Host.Web.Texts.Localization.ResourceManager.GetString(property.Name, culture)));
            }

            // File names are built from the culture key, so each culture adds exactly three
            // entries: this JSON file, plus the template below.
            files.Add(StringTable.Get(6160) + cultureName +
                StringTable.Get(6178),
                System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(texts)));

            var templatePath = fileSystem.Combine(folder,
                StringTable.Get(6204) + cultureName +
                StringTable.Get(6195));
            // A culture whose template file is missing uses the default template checked above.
            if (!fileSystem.Exists(templatePath))
            {
                templatePath = defaultTemplatePath;
            }

            var template = fileSystem.ReadAllText(templatePath);

            files.Add(StringTable.Get(6222) + cultureName +
                StringTable.Get(6166),
                System.Text.Encoding.UTF8.GetBytes(WrapTemplate(template)));
        }

        return files;
    }

    /// <summary>
    /// Rewrites certain substrings of the template, then wraps it between fixed prefix and suffix
    /// lines, with version, hash and nonce inserted.
    /// </summary>
    private static string WrapTemplate(string template)
    {
        // The third Replace runs on the output of the first two, so text they produce as
        // StringTable.Get(6213) is rewritten again by it.
        template = template.Replace(StringTable.Get(7728),
            StringTable.Get(6213))
            .Replace(StringTable.Get(6211),
                StringTable.Get(6213))
            .Replace(StringTable.Get(6213),
                StringTable.Get(6209));
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.AppendLine(StringTable.Get(6234));
        builder.AppendLine(StringTable.Get(6250));
        builder.AppendLine(StringTable.Get(6243));
        builder.AppendLine(StringTable.Get(6268));
        builder.AppendLine(StringTable.Get(6531));
        builder.AppendLine(StringTable.Get(6490) +
            ScriptConstants.Version +
            StringTable.Get(6482) +
            ScriptConstants.Hash +
            StringTable.Get(6480));
        builder.AppendLine(StringTable.Get(6503));
        builder.AppendLine(StringTable.Get(6527));
        // This line is the only one that also carries ScriptConstants.Nonce along with Version and
        // Hash.
        builder.AppendLine(StringTable.Get(6520) +
            ScriptConstants.Version +
            StringTable.Get(6817) +
            ScriptConstants.Hash +
            StringTable.Get(6885) +
            ScriptConstants.Nonce +
            StringTable.Get(6658));
        builder.AppendLine(StringTable.Get(6764));
        // Append, not AppendLine, so the next suffix line starts right after the template's last
        // character.
        builder.Append(template);
        builder.AppendLine(StringTable.Get(7059));
        builder.AppendLine(StringTable.Get(7086));
        builder.AppendLine(StringTable.Get(7078));
        return builder.ToString();
    }
}
