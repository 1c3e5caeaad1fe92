using cyrelor.Shared.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace cyrelor.Shared.Extensions;

public static class ConfigurationExtensions
{
    /// <summary>
    /// Configures and validates application-specific options of type <typeparamref name="TOptions"/>
    /// by binding them to the <see cref="IConfiguration"/> section specified by
    /// <see cref="IAppOptions.ConfigSectionPath"/>.
    /// This method also validates non-public properties and performs data annotation validation.
    /// </summary>
    /// <param name="services">The <see cref="IServiceCollection"/> to add the service to.</param>
    /// <param name="configuration">
    /// The application's configuration representing configuration settings collection.
    /// </param>
    /// <typeparam name="TOptions">
    /// The options type to configure. Must implement <see cref="IAppOptions"/>.
    /// </typeparam>
    /// <returns>
    /// The <see cref="OptionsBuilder{TOptions}"/> to configure options further, e.g., add custom validation.
    /// </returns>
    public static OptionsBuilder<TOptions> AddValidatedOptions<TOptions>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TOptions : class, IAppOptions
    {
        // Private init setters are bound only because BindNonPublicProperties is set; without it
        // every value would stay at its default.
        return services
               .AddOptions<TOptions>()
               .Bind(configuration.GetRequiredSection(TOptions.ConfigSectionPath),
                binderOptions => binderOptions.BindNonPublicProperties = true)
              .ValidateDataAnnotations().ValidateOnStart();
    }
}

public static class ServiceProviderExtensions
{
    /// <summary>
    /// Throws if the options were never registered.
    /// </summary>
    public static TOptions GetOptions<TOptions>(this IServiceProvider serviceProvider)
        where TOptions : class, IAppOptions
        => serviceProvider.GetRequiredService<IOptions<TOptions>>().Value;
}
