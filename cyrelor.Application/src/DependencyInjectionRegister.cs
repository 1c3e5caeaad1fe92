using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Scrutor;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Services;
using cyrelor.Shared.Abstractions;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using MediatR;
using AutoMapper;
namespace cyrelor.Application;

/// <summary>
/// Static registration class holding the assemblies scanned when wiring handlers, mappings and
/// services.
/// </summary>
[ExcludeFromCodeCoverage]
public static class DependencyInjectionRegister
{
    /// <summary>
    /// Only the assembly holding this class is scanned; types elsewhere aren't found.
    /// </summary>
    private static readonly Assembly[] AssembliesToScan = { Assembly.GetExecutingAssembly() };

    /// <summary>
    /// Registers the MediatR handlers, validators, AutoMapper profiles and every IAppService class
    /// of the scanned assemblies, each service under all its interfaces.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(AssembliesToScan));
        services.AddValidatorsFromAssemblies(AssembliesToScan);
        services.AddAutoMapper(AssembliesToScan);
        services.Scan(scan => scan
            .FromAssemblies(AssembliesToScan)
            .AddClasses(impl => impl.AssignableTo<IAppService>())
            .UsingRegistrationStrategy(RegistrationStrategy.Skip)
            .AsImplementedInterfaces()
            .WithScopedLifetime());
        // Injected by class, not by interface, into AuthenticationService.
        services.AddScoped<DecryptionService>();
        // ITenantSettingService is not an IAppService, so the scan passes it by.
        services.AddScoped<ITenantSettingService, TenantSettingService>();

        return services;
    }
}
