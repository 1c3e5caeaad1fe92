/*
 * Sends a fixed "Account Locked" email to the locked user whenever an AccountLocked notification
 * is published through MediatR, reading the HTML template from disk on each event.
 */
using MediatR;
using cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;
using cyrelor.Domain.Interfaces;
using System.Collections.Immutable;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.AuthNotificationHandler
{
    public class AccountLockedEventHandler : INotificationHandler<AccountLocked>
    {
        private const string EmailTemplatesFolderName = "EmailTemplates/Profile";

        /// <summary>
        /// Templates are found relative to the executing assembly's directory, so the
        /// EmailTemplates/Profile folder must be deployed beside the binaries.
        /// </summary>
        private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

        private readonly IEmailSender _emailSender;

        public AccountLockedEventHandler(IEmailSender emailSender)
        {
            _emailSender = emailSender;
        }

        public async Task Handle(AccountLocked @event, CancellationToken cancellationToken)
        {
            var toEmail = @event.User.Email.Address;

            var fileName = "AccountLocked.html";
            var filePath = Path.Combine(FolderPath, fileName);
            // The template is sent exactly as read, with no placeholders filled in; a missing file
            // makes ReadAllTextAsync throw, and then no email is sent.
            var accountLockedEmail = await File.ReadAllTextAsync(filePath, cancellationToken);

            await _emailSender.SendEmailAsync(toEmail, "Account Locked", accountLockedEmail);
        }
    }
}
