/*
 * Builds and sends the account verification email for a newly registered user. The
 * AccountVerification template is loaded and its token placeholder is filled with the event's
 * access token. Its base URL placeholder is then filled with a front-end address chosen by hosting
 * environment, and the result is sent with a fixed subject.
 */
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Entities.UserAggregate.Events.RegisterAccountEvents;
using cyrelor.Domain.Interfaces;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.RegisterNotificationHandler;

public class VerificationEmailEventHandler : INotificationHandler<OnRegisterUserVerificationEmailSent>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/Register";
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

    public async Task Handle(OnRegisterUserVerificationEmailSent @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        var path = Path.Combine(FolderPath, $"AccountVerification.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);
        // The access token is inserted as is, without HTML encoding, and string.Replace
        // substitutes every occurrence in a single pass.
        while (templateHtml.Contains("{VerificationToken}"))
        {
            templateHtml = templateHtml.Replace("{VerificationToken}", @event.Token.Access);
        }  
        // The Development environment reads FrontEnd:LocalURL and any other environment reads
        // FrontEnd:URL. A missing key gives null, and Replace with a null value deletes the
        // placeholder instead of inserting text.
        var baseUrl = _env.IsDevelopment()?  _configuration["FrontEnd:LocalURL"] : _configuration["FrontEnd:URL"];
        while (templateHtml.Contains("{BaseURL}"))
        {
            templateHtml = templateHtml.Replace("{BaseURL}", baseUrl);
        }


        await _emailSender.SendEmailAsync(to, "Account Verification", templateHtml);
    }
}
