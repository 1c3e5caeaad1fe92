/*
 * Sends the welcome email when a UserRegistered notification arrives, and on the way gives the
 * registered user a default Setting. The welcome template itself is sent unchanged, with no
 * placeholders filled.
 */
using Microsoft.Extensions.Configuration;
using MediatR;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Interfaces;
using System.Reflection;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.Events.RegisterAccountEvents;

namespace cyrelor.Application.EventHandlers.RegisterNotificationHandler;

public class WelcomeEventHandler : INotificationHandler<UserRegistered>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/Register";
    private readonly IEmailSender _emailSender;
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

    public WelcomeEventHandler( IEmailSender emailSender)
    {
        _emailSender = emailSender;        
    }

   

    public async Task Handle(UserRegistered @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        // This replaces any existing Setting on the event's user with fixed default values and
        // copies the user's TenantId into it, so both carry the same tenant. It runs before the
        // template is read, so the user object is changed even if reading the file or sending the
        // email later throws.
        @event.User.Setting = new Setting("PKR", "Asia/Karachi", "dd/MM/yyyy", "hh:mm tt") { TenantId = @event.User.TenantId };
        var path = Path.Combine(FolderPath, $"WelcomeOnBoard.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);        
        
        await _emailSender.SendEmailAsync(to, "Welcome On Board", templateHtml);
    }
}
