/*
 * Sends the account-verified email, which carries the user's identifier and a temporary password.
 * The AccountVerified template's double-brace placeholders are filled with HTML-encoded values,
 * and the result is sent to the user's email address.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;
using cyrelor.Domain.Interfaces;
using System.Net;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.UserNotificationHandler;

public class UserVerifiedEventHandler : INotificationHandler<UserVerified>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/User";
    private readonly IEmailSender _emailSender;
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

    public UserVerifiedEventHandler(IEmailSender emailSender)
    {
        _emailSender = emailSender;        
    }

   

    public async Task Handle(UserVerified @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        var path = Path.Combine(FolderPath, $"AccountVerified.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);
        // The {{userName}} placeholder receives the email address, not a separate name field.
        while (templateHtml.Contains("{{userName}}"))
        {
            templateHtml = templateHtml.Replace("{{userName}}", WebUtility.HtmlEncode(@event.User.Email.Address));
        }          
        while (templateHtml.Contains("{{tempPassword}}"))
        {
            // Encoding stops characters such as < or & in the temporary password from being read
            // as markup. For example, a&b<1 is written as a&amp;b&lt;1 in the HTML source but
            // displays as a&b<1.
            templateHtml = templateHtml.Replace("{{tempPassword}}", WebUtility.HtmlEncode(@event.tempPassword)); 
        }          
               
        await _emailSender.SendEmailAsync(to, "Account Verified", templateHtml);
    }
}
