/*
 * Starts the server process: it builds a dependency container of platform paths, configuration
 * store, logging and server services, then loads the TLS certificate, starts challenge listeners
 * for two hosts on IPv4 and IPv6, and runs a Kestrel HTTPS host. Main calls Setup first, and Setup
 * fills the static Provider that later resolutions and CreateListeners rely on. If the
 * configuration store cannot be opened, Provider stays null and Main exits. Command-line options
 * can instead wait for a key press, or print a system account password, and then exit before any
 * listener starts.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore;
using Microsoft.Extensions.Hosting;
using Cloud.Server;

public static class WebHostLauncher
	{
	/// <summary>
	/// Built at the end of Setup, and stays null when the configuration store fails to open, which
	/// Main checks before resolving anything.
	/// </summary>
	private static ServiceProvider Provider;
	internal static IEnumerable<HostContext> Hosts;

	public static void Main(string[] args)
		{
		// Service mode is the default but is off under a debugger, and a specific argument also
		// turns it off.
		bool runAsService = !System.Diagnostics.Debugger.IsAttached;

		if(runAsService && args.Contains(StringTable.Get(35599))) 
			{
			runAsService=false;
			}

		BootstrapContext bootstrap;
		// Setup must run first, because it sets Provider and yields the bootstrap context that is
		// later applied to the web host's own services.
		WebHostLauncher.Setup(out bootstrap);

		if(Provider == null) 
			{
			return;
			}

		AccountDatabase settings = Provider.GetService<AccountDatabase>();
		AcmeLogger logger = Provider.GetService<AcmeLogger>();
		LoggerExtensions.LogInformation(logger, StringTable.Get(35606), new KeyValuePair<string,string>[]{PairFactory.Create(StringTable.Get(35692), settings.ConfigStoreKey), PairFactory.Create(StringTable.Get(35704), settings.SettingsKey)});
		LoggerExtensions.LogDebug(logger, StringTable.Get(35659), new KeyValuePair<string,string>[]{PairFactory.Create(StringTable.Get(35674), settings.UsersStoreKey)});

		// True means an argument ran a one-off command, so the server is not started.
		if(WebHostLauncher.TestArgsAndExit(args, settings)) 
			{
			return;
			}

		X509Certificate2 certificate;

		try 
			{
			certificate = settings.GetCertificate();
			LoggerExtensions.LogInformation(logger, StringTable.Get(35745), new KeyValuePair<string,string>[]{PairFactory.Create(StringTable.Get(35765), certificate.Subject), PairFactory.Create(StringTable.Get(35773), certificate.Thumbprint), PairFactory.Create(StringTable.Get(35718), certificate.NotBefore.ToString()), PairFactory.Create(StringTable.Get(35731), certificate.NotAfter.ToString()), PairFactory.Create(StringTable.Get(35738), certificate.Issuer)});
			} 
		catch 
			{
			LoggerExtensions.LogError(logger, StringTable.Get(35811), new KeyValuePair<string,string>[]{PairFactory.Create(StringTable.Get(35773), settings.CertificateThumbprint)});
			// Without a certificate the HTTPS endpoint cannot be configured, so startup stops
			// after logging the configured thumbprint.
			return;
			}

		IFirstServer firstServer = Provider.GetService<IFirstServer>();
		ISecondServer secondServer = Provider.GetService<ISecondServer>();
		Hosts = new HostContext[] { firstServer, secondServer };

		// Each host port gets one IPv4 listener and one IPv6 listener, so a host with two ports
		// yields four listeners.
		foreach (var listener in CreateListeners(firstServer, IPAddress.Any).Concat(CreateListeners(firstServer, IPAddress.IPv6Any)).Concat(CreateListeners(secondServer, IPAddress.Any)).Concat(CreateListeners(secondServer, IPAddress.IPv6Any))) 
			{
			listener.Start();
			}

		if(settings.LetsEncrypt?.Enabled ?? false) 
			{
			// The callback reassigns the captured certificate variable, and the Kestrel selector
			// below reads that same variable on each connection, so new connections pick up a
			// renewed certificate without a restart.
			Provider.GetService<CertificateLoader>().Start(renewed =>
			{
				certificate = renewed;
			});
			}

		LoggerExtensions.LogInformation(logger, StringTable.Get(35836), new KeyValuePair<string,string>[]{PairFactory.Create(StringTable.Get(35795), IPAddress.Any.ToString()), PairFactory.Create(StringTable.Get(35803), StringTable.Get(35362)), PairFactory.CreateFromInt(StringTable.Get(35368), settings.ListenPort)});
		LoggerExtensions.LogInformation(logger, StringTable.Get(35836), new KeyValuePair<string,string>[]{PairFactory.Create(StringTable.Get(35795), IPAddress.IPv6Any.ToString()), PairFactory.Create(StringTable.Get(35803), StringTable.Get(35362)), PairFactory.CreateFromInt(StringTable.Get(35368), settings.ListenPort)});

		string contentRoot;

		if(runAsService) 
			{
			// A service may start in a working directory other than the install folder, so the
			// content root is the executable's own folder.
			contentRoot = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
			} 
		else 
			{
			contentRoot = System.IO.Directory.GetCurrentDirectory();
			}

		// One argument is filtered out before the default builder reads the arguments, so it is
		// not passed on as host configuration.
		IWebHost host = WebHost.CreateDefaultBuilder(args.Where(arg => arg != StringTable.Get(35473)).ToArray())
  .UseStartup<Startup>()
  .UseKestrel(options => {
			options.ListenAnyIP(settings.ListenPort, listenOptions => {
				listenOptions.UseHttps(https =>
			{
				// Returns the current certificate for every connection, whatever server name the
				// client requests.
				https.ServerCertificateSelector = (connection, serverName) => certificate;
			});
			});
			options.AddServerHeader = false;
		  })
  .UseContentRoot(contentRoot)
  .ConfigureServices(services => bootstrap.ApplyTo(services)).Build();

		// Service hosting is used only on Windows, and otherwise the host runs in the foreground
		// until it is shut down.
		if (runAsService && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) 
			{
			host.RunAsService();
			} 
		else 
			{
			host.Run();
			}
		}

	private static void Setup(out BootstrapContext context)
		{
		var services = new ServiceCollection();
		
		// The context gets a delegate rather than Provider itself, because Provider is built only
		// at the end of this method.
		context = new BootstrapContext(
			services,
			() => Provider
		);

		AppPathsBase paths;

		// Windows and Linux each get their own path type, and any other OS throws before anything
		// is registered.
		if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) 
			{
			paths = new AppDataPaths();
			} 
		else if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) 
			{
			paths = new MessageTexts();
			} 
		else 
			{
			throw new PlatformNotSupportedException(StringTable.Get(35375));
			}

		context.RegisterInstance<AppPathsBase>(paths);

		var environment = new EnvironmentSettings(EnvironmentDetector.DetectEnvironment(EnvironmentDetector.Instance, ServerDefaults.EnvironmentName));
		context.RegisterInstance<DeviceInfo>(environment);

		var fileSystem = new FileSystemService();
		context.RegisterInstance<IFileSystem>(fileSystem);

		var clock = new ClockService();
		context.RegisterInstance<ClockBase>(clock);

		var console = new ConsoleWriter();
		context.RegisterInstance<ConsoleBase>(console);

		var keyPairCreator = new KeyPairCreator();
		context.RegisterInstance<IKeyCipher>(keyPairCreator);

		var certificates = new CertificateRepository(fileSystem);
		AccountDatabase database;

		// If opening the store throws StreamException, the message is printed and Setup returns
		// without building Provider.
		try 
			{
			database = new GatewayConfigStore(fileSystem, certificates, keyPairCreator, paths, clock);
			context.RegisterInstance<AccountDatabase>(database);
			}
		catch (StreamException e)
			{
			Console.WriteLine(e.Message);
			return;
			}

		var routes = new RouteRegistrar(database, clock, environment, console);
		var hooks = new ApplicationHooks(database, fileSystem, paths, clock, environment);
		var logger = new EventLogger(database, clock);

		// The routes and hooks objects are reachable only as logger sinks and are not registered
		// in the container themselves.
		logger.AddSink(routes);
		logger.AddSink(hooks);
		context.RegisterInstance<AcmeLogger>(logger);
		context.RegisterSingleton<IKeyPairRetriever, KeyPairRetriever>();
		context.RegisterSingleton<IStreamCipher, HybridStreamCipher>();
		context.RegisterSingleton<ConnectionOptions, EncryptedFileStore>();
		context.RegisterSingleton<HostResolver, StartupTask>();
		context.RegisterScoped<IFirstServer, FirstServer>();
		context.RegisterScoped<ISecondServer, SecondServer>();
		context.RegisterSingleton<AcmeClientProvider, AcmeChallengeServer>();
		context.RegisterSingleton<CertificateLoader, CertificateRenewer>();

		// Built after every registration, so registrations added to services later would not reach
		// this provider.
		Provider = services.BuildServiceProvider();
	}

	/// <summary>
	/// Returns true only when the first argument matches one of two commands and that command runs.
	/// With no arguments or any other first argument it returns false, and startup continues.
	/// </summary>
	private static bool TestArgsAndExit(string[] args, AccountDatabase database)
		{
        if(args.Length == 0)
            {
            return false;
            }

        if(args[0] == StringTable.Get(35357))
            {
            string returnPrompt = StringTable.Get(35435);

            Console.WriteLine(returnPrompt);
            Console.ReadLine();
            return true;
            }

        if (args[0] != StringTable.Get(35400))
            {
            return false;
            }

        byte[] password;

        // An existing account supplies its password through GeneratePassword, and a missing one is
        // created below.
        var record = database.GetMSAUser(StringTable.Get(35413));

        if (record != null)
            {
            password = record.GeneratePassword();
            }
        else
            {
            Console.WriteLine(StringTable.Get(35419));
            // When no account is found it is created, and CreateSystemUser returns its password
            // through the out parameter, so password is set on both branches.
            record = database.CreateSystemUser(StringTable.Get(35413), out password);
            }

        try 
            {
            // The password is printed only after SaveAll returns, so if saving throws, nothing is
            // printed and the exception propagates once the finally block has run.
            database.SaveAll();
            Console.WriteLine(StringTable.Get(35504) + System.Text.Encoding.UTF8.GetString(password));
            Console.WriteLine();
            Console.WriteLine(StringTable.Get(35435));
            Console.ReadLine();
            return true;
            } 
        finally 
            {
            // Clears the password bytes even when SaveAll or the console writes throw, so the
            // password does not stay in memory.
            ByteArrayStreamExtensions.ClearBytes(password);
            }
		}

	internal static IEnumerable<ChallengeListener> CreateListeners(HostContext host, IPAddress address)
		{
		// Listeners are created lazily, one per port, only when the sequence is enumerated, as
		// Main's foreach does. ActivatorUtilities fills the remaining constructor arguments from
		// Provider, so Provider must already be built.
		return host.GetPorts().Select(port => Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<ChallengeListener>(Provider, host, address, port));
		}
	}
