using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Collects the program's registrations in its own service collection, and hands each of them to
/// the web host resolved from the root provider, so that both share the same instances.
/// </summary>
internal sealed class BootstrapContext
{
    private readonly IServiceCollection services;
    private readonly Func<IServiceProvider> provider;
    private readonly List<Type> registered = new List<Type>();

    public BootstrapContext(IServiceCollection services, Func<IServiceProvider> provider)
    {
        this.services = services ?? throw new ArgumentNullException(nameof(services));
        this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public void RegisterInstance<TService>(TService instance) where TService : class
    {
        services.AddSingleton(instance);
        registered.Add(typeof(TService));
    }

    public void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService
    {
        services.AddSingleton<TService, TImplementation>();
        registered.Add(typeof(TService));
    }

    public void RegisterScoped<TService, TImplementation>() where TService : class where TImplementation : class, TService
    {
        services.AddScoped<TService, TImplementation>();
        registered.Add(typeof(TService));
    }

    public void ApplyTo(IServiceCollection target)
    {
        foreach (var type in registered)
        {
            target.AddSingleton(type, _ => provider().GetRequiredService(type));
        }
    }
}
