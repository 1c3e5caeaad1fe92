/*
 * Emails an "Account Verified" message to the user named in each AccountVerified notification,
 * filling the HTML template from the Login templates folder with the user's full name.
 */
using MediatR;
using cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;
using cyrelor.Domain.Interfaces;
using System.Collections.Immutable;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.AuthNotificationHandler
{
    public class AccountVerifiedEventHandler : INotificationHandler<AccountVerified>
    {
        private const string EmailTemplatesFolderName = "EmailTemplates/Login";

        /// <summary>
        /// Templates are found relative to the executing assembly's directory, so they must ship
        /// alongside the binaries.
        /// </summary>
        private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

        private readonly IEmailSender _emailSender;

        public AccountVerifiedEventHandler(IEmailSender emailSender)
        {
            _emailSender = emailSender;
        }

        public async Task Handle(AccountVerified @event, CancellationToken cancellationToken)
        {
            var toEmail = @event.User.Email.Address;

            var fileName = "AccountVerified.html";
            var filePath = Path.Combine(FolderPath, fileName);
            // The template is read on every event, and both cancellation and a missing file
            // surface as exceptions from ReadAllTextAsync.
            var userVerifiedEmail = await File.ReadAllTextAsync(filePath, cancellationToken);

            // Replace swaps every "{{userName}}" in one pass, e.g. "Hi {{userName}}" with full
            // name "A B" becomes "Hi A B".
            while (userVerifiedEmail.Contains("{{userName}}"))
            {
                userVerifiedEmail = userVerifiedEmail.Replace("{{userName}}", @event.User.FullName);
            }

            await _emailSender.SendEmailAsync(toEmail, "Account Verified", userVerifiedEmail);
        }
    }
}
