/*
 * Wires the infrastructure layer into the DI container. AddInfrastructure runs each private
 * registration step in a fixed chain on the same IServiceCollection and returns it; apart from it,
 * only the two cache helpers are public. Steps that take IConfiguration read their keys at
 * registration time, so configuration must be complete before the call, and the payment step also
 * writes Stripe's static, process-wide settings. The repository scan skips interfaces that are
 * already registered, so anything registered earlier in the chain keeps its registration. The
 * cache service is left to the caller, who adds it with one of the two cache helpers.
 */
using Ardalis.GuardClauses;
using FluentEmail.Core;
using FluentEmail.Core.Interfaces;
using FluentEmail.Smtp;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit.Text;
using Scrutor;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data;
using cyrelor.Infrastructure.Persistence.Interceptors;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Infrastructure.Services;
using cyrelor.Infrastructure.Settings;
using cyrelor.Shared.Abstractions;
using System.Diagnostics.CodeAnalysis;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.EmailService;
using MimeKit;
using Stripe;
using Stripe.Checkout;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.PaymentService;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.FileParsers;
using cyrelor.Shared.AppSettings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using cyrelor.Infrastructure.BackgroundJobs;
using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;
using cyrelor.Infrastructure.BackgroundJobs.EmailNotifications;
using cyrelor.Infrastructure.Reminders.BackgroundServices;

namespace cyrelor.Infrastructure;

[ExcludeFromCodeCoverage]
public static class DependencyInjectionRegister
{
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        bool isProduction)
    {
        // Order matters where the scan is concerned: AddRepositories runs after the essentials,
        // authorization, e-mail, cloud and payment steps, so its Skip strategy leaves any
        // interface they registered as it is.
        return services
            .AddEssentials()
            .AddAuthorization()
            .AddEmailServices(configuration, isProduction)
            .AddCloudServices(configuration, isProduction)
            .AddPaymentServices(configuration, isProduction)
            .AddPersistence()
            .AddRepositories()
            .AddTenantProvider()
            .AddBackgroundServices(configuration);
    }

    private static IServiceCollection AddEmailServices(this IServiceCollection services, IConfiguration configuration, bool isProduction)
    {

        // Either value of isProduction ends with a scoped MimeKitEmailSender for IEmailSender, and
        // configuration is not read here.
        if (isProduction)
        {
            services.AddScoped<IEmailSender, MimeKitEmailSender>();
        }
        else
        {
            services.AddScoped<IEmailSender, MimeKitEmailSender>();
        }

        return services;
    }
    private static IServiceCollection AddCloudServices(this IServiceCollection services, IConfiguration configuration, bool isProduction)
    {
        // Binds the configuration root, not the BucketSettings.Section subsection, so BucketName
        // comes from a top-level BucketName key.
        services.Configure<BucketSettings>(configuration);

        if (isProduction)
        {
            services.AddScoped<IFileStorageService, GoogleCloudStorageService>();
        }
        else
        {
            services.AddScoped<IFileStorageService, GoogleCloudStorageService>();
        }

        return services;
    }
    private static IServiceCollection AddPaymentServices(this IServiceCollection services, IConfiguration configuration, bool isProduction)
    {

        if (isProduction)
        {
            // StripeConfiguration is static, so the key read here at startup applies to every
            // Stripe call in the process; a missing key gives null from the configuration indexer.
            StripeConfiguration.ApiKey = configuration["StripeOptions:SecretKey"];
            services.AddScoped<CustomerService>();
            services.AddScoped<ChargeService>();
            services.AddScoped<TokenService>();
        }
        else
        {
            StripeConfiguration.ApiKey = configuration["StripeOptions:SecretKey"];
            services.AddScoped<CustomerService>();
            services.AddScoped<ChargeService>();
            services.AddScoped<TokenService>();
        }

        // Empty for Stripe; a stand-in's address otherwise. Set after ApiKey, which clears the
        // client; the services DI builds (parameterless) use this client.
        var apiBase = configuration["StripeOptions:ApiBase"];
        if (!string.IsNullOrEmpty(apiBase))
            StripeConfiguration.StripeClient = new StripeClient(StripeConfiguration.ApiKey, apiBase: apiBase);

        services.AddScoped<IPaymentService, StripePaymentService>();
        return services;
    }
    /// <summary>
    /// FluentEmail and SMTP, the scheduled claim jobs (Worker) and the hourly marketing e-mail.
    /// </summary>
    private static IServiceCollection AddBackgroundServices(this IServiceCollection services, IConfiguration configuration)
    {
        // When notifications are disabled this adds nothing, while the publisher, the claim
        // service and both hosted services below are still registered.
        services.AddEmailNotifications(configuration);
        services.AddScoped<IEmailNotificationPublisher, NotificationPublisher>();
        services.AddScoped<IClaimAssignmentService, ClaimAssignmentService>();
        // AddHostedService registers each as a singleton IHostedService that the host starts, so
        // scoped services such as the claim service cannot be injected into them directly and must
        // come from a created scope.
        services.AddHostedService<Worker>();
        services.AddHostedService<EmailBackgroundService>();

        return services;
    }

    private static IServiceCollection AddEmailNotifications(this IServiceCollection services, IConfiguration configuration)
    {
        var emailSettings = new EmailSettings();
        // The literal matches EmailSettings.Section; if the section is missing,
        // EnableEmailNotifications stays false and the method returns without registering any
        // e-mail services.
        configuration.Bind("EmailSettingsNew", emailSettings);

        // When enabled, SmtpSettings must be bound, since its members are read directly below; a
        // missing Port key leaves it at 0.
        if (!emailSettings.EnableEmailNotifications)
        {
            return services;
        }

        // The sender name is left empty, so mail goes out under the bare From address.
        services.AddFluentEmail(defaultFromEmail: emailSettings.DefaultFromEmail, defaultFromName: string.Empty)
        .AddSmtpSender(new System.Net.Mail.SmtpClient(emailSettings.SmtpSettings.Server)
        {
            Port = emailSettings.SmtpSettings.Port,
            Credentials = new System.Net.NetworkCredential(emailSettings.SmtpSettings.Username, emailSettings.SmtpSettings.Password)
        });

        return services;
    }
    private static IServiceCollection AddEssentials(this IServiceCollection services)
    {

        // All five are scoped, so each request or created scope gets its own instances.
        return services
            .AddScoped<IDateTimeService, DateTimeService>()
            .AddScoped<IHashService, BCryptHashService>()
            .AddScoped<ITokenClaimsService, JwtClaimService>()
            .AddScoped<IUnitOfWork, UnitOfWork>()
            .AddScoped<Extensions.IVisibilityLevelService, VisibilityLevelService>();
    }

    private static IServiceCollection AddPersistence(this IServiceCollection services)
    {
        services.AddScoped<PublishDomainEventsInterceptor>();
        services.AddScoped<CreateOrUpdateAuditableEntitiesInterceptor>();
        // The connection string is looked up from IOptions<ConnectionStrings> when the context's
        // options are built, not captured here, and this method does not configure
        // ConnectionStrings itself.
        services.AddDbContext<DatabaseContext>((provider, options) =>
            options.UseNpgsql(provider.GetRequiredService<IOptions<ConnectionStrings>>().Value.Database));

        return services;
    }

    private static IServiceCollection AddAuthorization(this IServiceCollection services)
    {
        services.AddScoped<ICurrentUserProvider, CurrentUserProvider>();

        return services;
    }

    private static IServiceCollection AddTenantProvider(this IServiceCollection services)
    {
        services.AddScoped<ITenantProvider, TenantProvider>();
        return services;
    }


    private static IServiceCollection AddRepositories(this IServiceCollection services)
    {
        // Registers every class assignable to IRepository, and every IAppService class (the
        // parsers), in this assembly under all the interfaces it implements.
        services.Scan(scan => scan
            .FromCallingAssembly()
            .AddClasses(impl => impl.AssignableTo<IRepository>())
            .UsingRegistrationStrategy(RegistrationStrategy.Skip)
            .AsImplementedInterfaces()
            .WithScopedLifetime()
            .AddClasses(impl => impl.AssignableTo<IAppService>())
            .UsingRegistrationStrategy(RegistrationStrategy.Skip)
            .AsImplementedInterfaces()
            .WithScopedLifetime());
        // AddScoped appends rather than skipping, so if the scan already registered ICsvParser,
        // this later entry is the one resolved for a single ICsvParser.
        services.AddScoped<ICsvParser, CsvParser>();

        return services;
    }

    /// <summary>
    /// AddInfrastructure calls neither cache helper; if both are called, the later registration is
    /// the one resolved for ICacheService.
    /// </summary>
    public static IServiceCollection AddMemoryCacheService(this IServiceCollection services)
    {
        return services.AddScoped<ICacheService, MemoryCacheService>();
    }
    public static IServiceCollection AddDistributedCacheService(this IServiceCollection services)
    {
        return services.AddScoped<ICacheService, DistributedCacheService>();
    }
}
