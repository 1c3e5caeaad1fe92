/*
 * Builds an HTML message from the configured default sender to one recipient and sends it over a
 * new SMTP connection opened per call. The outcome comes back as a dynamic object with Status and
 * Message instead of an exception.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.Settings;
using System.Dynamic;

namespace cyrelor.Infrastructure.EmailService;

/// <summary>
/// Sends HTML e-mail over SMTP with the server and sender of the EmailSettingsNew section. The
/// result carries Status (200 or 500) and Message.
/// </summary>
public class MimeKitEmailSender : IEmailSender
{
    private readonly EmailSettings _emailSettings = new();
    private readonly ILogger<MimeKitEmailSender> _logger;

    public MimeKitEmailSender(IConfiguration configuration, ILogger<MimeKitEmailSender> logger)
    {
        // The section is bound once at construction, so later configuration changes are not seen.
        // A missing section leaves the settings at their defaults.
        configuration.Bind(EmailSettings.Section, _emailSettings);
        _logger = logger;
    }

    public async Task<ExpandoObject> SendEmailAsync(string to, string subject, string body)
    {
        dynamic response = new ExpandoObject();
        try
        {
            var message = new MimeMessage();
            // A malformed sender or recipient address throws here and lands in the catch below as
            // Status 500.
            message.From.Add(MailboxAddress.Parse(_emailSettings.DefaultFromEmail));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new TextPart(TextFormat.Html) { Text = body };

            var smtp = _emailSettings.SmtpSettings;
            // The using disposes the client on the failure path too, closing any half-open
            // connection.
            using var client = new SmtpClient();
            // With Auto, MailKit uses SSL on port 465 and STARTTLS on other ports when the server
            // offers it.
            await client.ConnectAsync(smtp.Server, smtp.Port, SecureSocketOptions.Auto);
            // A server that offers no authentication takes the message as it is.
            if (!string.IsNullOrEmpty(smtp.Username) && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                await client.AuthenticateAsync(smtp.Username, smtp.Password);
            await client.SendAsync(message);
            await client.DisconnectAsync(true);

            response.Status = 200;
            response.Message = "Email sent successfully!";
        }
        catch (Exception e)
        {
            // Only the message is logged, without the stack trace.
            _logger.LogError("Email -> (Send Error): " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
        }
        return response;
    }
}
