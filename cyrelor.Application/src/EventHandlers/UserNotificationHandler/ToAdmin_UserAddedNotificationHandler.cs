/*
 * Tells an administrator that a new user was added, sending to the admin's address rather than to
 * the new user's. The ToAdmin_UserAdded template gets the new user's display name inserted before
 * sending.
 */
using MediatR;
using cyrelor.Domain.Entities.UserAggregate.Events;
using UserEvents = cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;
using cyrelor.Domain.Interfaces;
using System.Net;
using System.Reflection;

namespace cyrelor.Application.EventHandlers.UserNotificationHandler
{
    public class ToAdmin_UserAddedNotificationHandler : INotificationHandler<UserEvents.ToAdmin_UserAdded>
    {
        private const string EmailTemplatesFolderName = "EmailTemplates/User";
        private readonly IEmailSender _emailSender;
        private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

        public ToAdmin_UserAddedNotificationHandler(IEmailSender emailSender)
        {
            _emailSender = emailSender;
        }


        public async Task Handle(UserEvents.ToAdmin_UserAdded @event, CancellationToken cancellationToken)
        {
            var to = @event.AdminUser.Email.Address;
            var path = Path.Combine(FolderPath, $"ToAdmin_UserAdded.html");
            var templateHtml = await File.ReadAllTextAsync(path, cancellationToken);
            if (templateHtml.Contains("{UserName}"))
            {
                // FullName is used when it is not null, otherwise the username's UniqueName, so an
                // empty FullName is still chosen. The value is HTML-encoded so markup shows as
                // text, e.g. Ann <Ops> becomes Ann &lt;Ops&gt;. Replace fills every occurrence at
                // once, so the if only skips the call when the placeholder is absent.
                templateHtml = templateHtml.Replace("{UserName}", WebUtility.HtmlEncode(@event.UserJustAdded.FullName ?? @event.UserJustAdded.Username.UniqueName));
            }

            await _emailSender.SendEmailAsync(to, "User Added Successfully!", templateHtml);
        }
    }
}
