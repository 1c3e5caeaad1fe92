/*
 * Registers five settings types through AddOptionsWithValidation, chaining each call on the
 * returned service collection and handing that collection back so startup code can keep chaining
 * registrations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Shared.AppSettings;
using System.Diagnostics.CodeAnalysis;

namespace cyrelor.Shared;

[ExcludeFromCodeCoverage]
public static partial class DependencyInjectionRegister
{
    #region AppSettings
    public static IServiceCollection ConfigureAppSettings(this IServiceCollection services)
    {
        return services
            .AddOptionsWithValidation<AuthOptions>()
            .AddOptionsWithValidation<CacheOptions>()
            .AddOptionsWithValidation<ConnectionStrings>()
            .AddOptionsWithValidation<InMemoryOptions>()
            .AddOptionsWithValidation<JwtOptions>();
    }
    #endregion
}
