/*
 * Confirms a completed password reset by sending the PasswordResetSuccess template, unchanged, to
 * the user's email address. The template path comes from a static folder resolved once from this
 * assembly's location, and the file is read again on each notification. A missing template
 * surfaces as an exception from ReadAllTextAsync, and then no email is sent.
 */
using MediatR;
using cyrelor.Domain.Entities.UserAggregate.Events.ResetPasswordEvents;
using cyrelor.Domain.Interfaces;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.ResetPasswordHandler;

public class PasswordResetSucceededEventHandler : INotificationHandler<PasswordResetSucceeded>
{
    private const string EmailTemplatesFolderName = "EmailTemplates/ResetPassword";
    private readonly IEmailSender _emailSender;
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

    public PasswordResetSucceededEventHandler( IEmailSender emailSender)
    {
        _emailSender = emailSender;        
    }

   

    public async Task Handle(PasswordResetSucceeded @event, CancellationToken cancellationToken)
    {
        var to = @event.User.Email.Address;
        var path = Path.Combine(FolderPath, $"PasswordResetSuccess.html");
        var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);        
        
        await _emailSender.SendEmailAsync(to, "Password Reset Successfully!", templateHtml);
    }
}
