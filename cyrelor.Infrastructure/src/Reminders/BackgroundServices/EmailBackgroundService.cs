/*
 * Sends one marketing email to every user, on start and then every hour. A timer calls
 * SendEmailNotifications, which opens a new DI scope for each run to get the database context and
 * email sender, reads an HTML template from a folder beside the running assembly, and mails it to
 * each user in turn.
 */
using cyrelor.Infrastructure.Data.Context;

namespace cyrelor.Infrastructure.Reminders.BackgroundServices;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;

public class EmailBackgroundService : IHostedService, IDisposable
{
    private Timer _timer;

    private readonly IServiceScopeFactory _serviceScopeFactory;
    
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private const string EmailTemplatesFolderName = "EmailTemplates/Marketing";
    /// <summary>
    /// Templates are resolved relative to the directory of the executing assembly, so the
    /// EmailTemplates/Marketing folder must be deployed next to it.
    /// </summary>
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

    
    public EmailBackgroundService(
        IServiceScopeFactory serviceScopeFactory
        )
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Set the timer to trigger once per hour
        _timer = new Timer(SendEmailNotifications, null, TimeSpan.Zero, TimeSpan.FromMinutes(60));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop the timer when the service is stopping
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }

    /// <summary>
    /// Runs on a timer thread as async void, so nothing awaits it; each run gets its own scope
    /// because the database context and email sender are resolved per scope.
    /// </summary>
    private async void SendEmailNotifications(object state)
    {
        using IServiceScope scope = _serviceScopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        var emailService = scope.ServiceProvider.GetRequiredService<IEmailSender>();
        
        try
        {
            // Loads all users with no filter, so every stored user receives the email.
            List<User> users = dbContext.Users.ToList();
                
            // The template is read from disk anew on every run.
            string marketingEmailBody = await File.ReadAllTextAsync(Path.Combine(FolderPath, "ExploreNewInventories.html"));

            foreach (var user in users)
            {
                // Sends are awaited one after another; one failed send exits the loop, so the
                // remaining users get nothing in that run.
                await emailService.SendEmailAsync(user.Email.Address, "Marketing - cyrelor", marketingEmailBody);
            }
            
        }
        catch (Exception e)
        {
            // The error is only written to the console and swallowed, so the timer keeps firing
            // and the next run tries everyone again.
            Console.WriteLine(e);
        }
   
    }
    
    
}
