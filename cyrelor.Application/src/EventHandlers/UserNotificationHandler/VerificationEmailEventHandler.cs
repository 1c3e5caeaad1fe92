/*
 * Sends an account verification email for users created through the user events, alongside the
 * registration flow's handler of the same class name in another namespace. It reads
 * AccountVerification.html from EmailTemplates/User and replaces {VerificationToken} with the
 * event's access token and {BaseURL} with the environment's front-end address. It then sends the
 * result with the subject "Account Verification".
 */
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using cyrelor.Domain.Entities.UserAggregate.Events.ResetPasswordEvents;
using cyrelor.Domain.Entities.UserAggregate.Events;
using UserEvents = cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;
using cyrelor.Domain.Interfaces;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.UserNotificationHandler;

public class VerificationEmailEventHandler : INotificationHandler<UserEvents.UserVerificationEmailSent>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/User";
    private readonly IEmailSender _emailSender;
  
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _env;

    public VerificationEmailEventHandler(IEmailSender emailSender, IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        _emailSender = emailSender;
        _configuration = configuration;
        _env = webHostEnvironment;
    }

    public async Task Handle(UserEvents.UserVerificationEmailSent @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        var path = Path.Combine(FolderPath, $"AccountVerification.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);
        // The token goes in before the base URL is resolved. Both substitutions run over the whole
        // text, so each placeholder may appear any number of times in the template.
        while (templateHtml.Contains("{VerificationToken}"))
        {
            templateHtml = templateHtml.Replace("{VerificationToken}", @event.Token.Access);
        }  
        // A missing FrontEnd key yields null, which makes Replace strip {BaseURL} from the text
        // rather than fail.
        var baseUrl = _env.IsDevelopment()?  _configuration["FrontEnd:LocalURL"] : _configuration["FrontEnd:URL"];
        while (templateHtml.Contains("{BaseURL}"))
        {
            templateHtml = templateHtml.Replace("{BaseURL}", baseUrl);
        }


        await _emailSender.SendEmailAsync(to, "Account Verification", templateHtml);
    }
}
