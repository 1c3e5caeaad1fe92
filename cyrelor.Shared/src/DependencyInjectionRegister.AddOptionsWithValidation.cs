using Microsoft.Extensions.DependencyInjection;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Shared;

public static partial class DependencyInjectionRegister
{
    /// <summary>
    /// Binds the options to their section, private setters included, and validates them at start.
    /// </summary>
    private static IServiceCollection AddOptionsWithValidation<TOptions>(this IServiceCollection services)
        where TOptions : class, IAppOptions
    {
        services.AddOptions<TOptions>()
            .BindConfiguration(TOptions.ConfigSectionPath, binderOptions => binderOptions.BindNonPublicProperties = true)
            .ValidateDataAnnotations()
            .ValidateOnStart();
        return services;
    }
}
