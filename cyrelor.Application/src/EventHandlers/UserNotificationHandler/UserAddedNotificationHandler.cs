/*
 * Sends the WelcomeOnBoard template, unchanged, to a user added through the user events, with the
 * subject "User Added Successfully!". It reads EmailTemplates/User rather than the registration
 * folder, so this email and the registration welcome can differ even though their file names
 * match.
 */
using MediatR;
using cyrelor.Domain.Entities.UserAggregate.Events;
using UserEvents = cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;
using cyrelor.Domain.Interfaces;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.UserNotificationHandler;

public class UserAddedNotificationHandler : INotificationHandler<UserEvents.UserAdded>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/User";
    private readonly IEmailSender _emailSender;
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

    public UserAddedNotificationHandler( IEmailSender emailSender)
    {
        _emailSender = emailSender;        
    }


    public async Task Handle(UserEvents.UserAdded @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        // This file must exist under EmailTemplates/User, separately from the copy under
        // EmailTemplates/Register.
        var path = Path.Combine(FolderPath, $"WelcomeOnBoard.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);        
        
        await _emailSender.SendEmailAsync(to, "User Added Successfully!", templateHtml);
    }
}
