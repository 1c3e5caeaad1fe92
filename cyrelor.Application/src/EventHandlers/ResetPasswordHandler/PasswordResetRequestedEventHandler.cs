/*
 * Emails a password reset message when a PasswordResetRequested notification is published. The
 * PasswordResetRequest template has its user token placeholder filled with the event's access
 * token. Its base URL placeholder gets the front-end address for the current environment, and the
 * filled HTML is sent to the user with a fixed subject.
 */
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Entities.UserAggregate.Events.ResetPasswordEvents;
using cyrelor.Domain.Interfaces;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.ResetPasswordHandler;

public class PasswordResetRequestedEventHandler : INotificationHandler<PasswordResetRequested>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/ResetPassword";
    private readonly IEmailSender _emailSender;
  
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _env;

    public PasswordResetRequestedEventHandler(IEmailSender emailSender, IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        _emailSender = emailSender;
        _configuration = configuration;
        _env = webHostEnvironment;
    }

    public async Task Handle(PasswordResetRequested @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        var path = Path.Combine(FolderPath, $"PasswordResetRequest.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);
        // Every {UserToken} becomes the raw access token; no encoding is applied, so the token
        // text appears in the HTML exactly as the event carries it.
        while (templateHtml.Contains("{UserToken}"))
        {
            templateHtml = templateHtml.Replace("{UserToken}", @event.Token.Access);
        }  
        // Development reads FrontEnd:LocalURL and any other environment reads FrontEnd:URL. If the
        // key is absent the value is null and the placeholder is simply removed.
        var baseUrl = _env.IsDevelopment()?  _configuration["FrontEnd:LocalURL"] : _configuration["FrontEnd:URL"];
        while (templateHtml.Contains("{BaseURL}"))
        {
            templateHtml = templateHtml.Replace("{BaseURL}", baseUrl);
        }


        await _emailSender.SendEmailAsync(to, "Password Reset Request", templateHtml);
    }
}
