/*
 * Sends a fixed password-changed email to the user's own address whenever a PasswordChanged
 * notification is published through MediatR. The HTML template is read from disk on every call and
 * sent unchanged, because no placeholders are filled.
 */
using MediatR;
using cyrelor.Domain.Entities.UserAggregate.Events.ProfileEvents;
using cyrelor.Domain.Interfaces;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.ProfileEventsHandler;

public class PasswordChangedEventHandler : INotificationHandler<PasswordChanged>
{

    private const string EmailTemplatesFolderName = "EmailTemplates/Profile";
    private readonly IEmailSender _emailSender;
    /// <summary>
    /// This is resolved once per handler type from the folder of the assembly that holds this code,
    /// so the templates must be deployed beside that assembly.
    /// </summary>
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

    public PasswordChangedEventHandler( IEmailSender emailSender)
    {
        _emailSender = emailSender;        
    }

   

    public async Task Handle(PasswordChanged @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;        
        var path = Path.Combine(FolderPath, $"PasswordChanged.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);        
        
        await _emailSender.SendEmailAsync(to, "Password Changed", templateHtml);
    }
}
