/*
 * Mirrors the EmailSettingsNew configuration section that AddEmailNotifications binds into; a
 * missing EnableEmailNotifications key reads as false and turns mail sending off, and SmtpSettings
 * supplies the server, port and credentials for the SmtpClient.
 */
namespace cyrelor.Infrastructure.Settings;

public class EmailSettings
{
    public const string Section = "EmailSettingsNew";

    public bool EnableEmailNotifications { get; init; } = default!;

    public string DefaultFromEmail { get; init; } = default!;

    public SmtpSettings SmtpSettings { get; init; } = default!;

}
public class SmtpSettings
{
    public string Server { get; init; } = default!;

    public int Port { get; init; } = default!;

    public string Username { get; init; } = default!;

    public string Password { get; init; } = default!;
}
