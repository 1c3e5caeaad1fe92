/*
 * Builds workload-management notification emails from HTML templates on disk and hands them to the
 * injected email sender. Each Notify method reads its own template from the
 * EmailTemplates/WorkloadManagement folder beside the executing assembly, fills in placeholders
 * with HTML-encoded values and sends the email with a fixed subject. The low-efficiency and
 * follow-up messages also carry a link to the front end's claims list. The base address for that
 * link comes from configuration and is chosen by the hosting environment.
 */
using cyrelor.Domain.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System.Net;
using System.Reflection;

namespace cyrelor.Infrastructure.BackgroundJobs.EmailNotifications;

public class NotificationPublisher : IEmailNotificationPublisher
{
    /// <summary>
    /// Resolved once per process from the executing assembly's file location, so the templates must
    /// sit next to the deployed binary rather than under the content root.
    /// </summary>
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);
    private const string EmailTemplatesFolderName = "EmailTemplates/WorkloadManagement";
    private readonly IEmailSender _emailSender;
    private readonly IWebHostEnvironment _env;
    private readonly IConfiguration _configuration;

    public NotificationPublisher(
        IEmailSender emailSender,
        IWebHostEnvironment env,
        IConfiguration configuration)
    {
        _emailSender = emailSender;
        _env = env;
        _configuration = configuration;
    }

    public async Task NotifyLowEfficiency(string email, CancellationToken cancellationToken, string userName, string userEmail, List<int> claimIds)
    {
        var to = email;
        // Development reads FrontEnd:LocalURL and every other environment reads FrontEnd:ProdURL.
        // A missing key gives null, which the string concatenation below treats as empty.
        var redirectionUrl = _env.IsDevelopment() ? _configuration["FrontEnd:LocalURL"] : _configuration["FrontEnd:ProdURL"];

        // Any exception from reading the template or sending is caught and discarded, including
        // cancellation, so the caller always sees this task complete.
        try
        {
            var templatePath = Path.Combine(FolderPath, "LowEfficiencyTemplate.html");
            // The user name is percent-escaped as a query value, so a space becomes %20. A null
            // name gives an empty search term.
            var completeRedirectionUrl = redirectionUrl + "/insuranceARD1/ar-management/all-claims?pageNo=1&searchTerm=" + Uri.EscapeDataString(userName ?? string.Empty);
            var body = await File.ReadAllTextAsync(templatePath, cancellationToken);
            // Replacements run only while {UserName} is still present. A template without that
            // token is sent as read, with every placeholder left in.
            while (body.Contains("{UserName}"))
            {
                body = body.Replace("{UserName}", WebUtility.HtmlEncode(userName));
                body = body.Replace("{Email}", WebUtility.HtmlEncode(userEmail));
                // The whole URL is HTML-encoded after escaping, so its & separator appears as
                // &amp; in the markup.
                body = body.Replace("{BaseURL}", WebUtility.HtmlEncode(completeRedirectionUrl));
                body = body.Replace("{PendingCount}", claimIds.Count().ToString());
                // More than four ids are cut to the first four plus an ellipsis, so [3,5,8,13,21]
                // gives "3,5,8,13...". Four or fewer ids are all listed.
                body = body.Replace("{PendingClaims}", claimIds.Count > 4 ? string.Join(",", claimIds.Take(4)) + "..." : string.Join(",", claimIds));
            }

            await _emailSender.SendEmailAsync(to, "Low Efficiency Notification", body);
        }
        catch (Exception e)
        { }
    }
    /// <summary>
    /// There is no try block here, so a missing template, cancellation or send failure propagates
    /// to the caller.
    /// </summary>
    public async Task NotifyHighEfficiency(string email, CancellationToken cancellationToken, string userName, string userEmail, List<int> claimIds)
    {
        var to = email;

        var templatePath = Path.Combine(FolderPath, "HighEfficiencyTemplate.html");
        var body = await File.ReadAllTextAsync(templatePath, cancellationToken);
        while (body.Contains("{UserFullName}"))
        {
            body = body.Replace("{UserFullName}", WebUtility.HtmlEncode(userName));
            body = body.Replace("{UserEmail}", WebUtility.HtmlEncode(userEmail));
            // {ClaimCount} receives the comma-joined ids rather than their count, so [7,9] gives
            // "7,9".
            body = body.Replace("{ClaimCount}", string.Join(",", claimIds));
        }

        await _emailSender.SendEmailAsync(to, "High Efficiency Notification", body);
    }
    /// <summary>
    /// Like NotifyHighEfficiency, failures here propagate to the caller. Filling stops once
    /// {UserFullName} is gone.
    /// </summary>
    public async Task NotifyUserOnLeave(string supervisorname, string email, CancellationToken cancellationToken, string userName, string userEmail, List<int> claimIds)
    {
        var to = email;

        var templatePath = Path.Combine(FolderPath, "UserLeaveTemplate.html");
        var body = await File.ReadAllTextAsync(templatePath, cancellationToken);
        while (body.Contains("{UserFullName}"))
        {
            body = body.Replace("{UserFullName}", WebUtility.HtmlEncode(userName));
            body = body.Replace("{SupervisorName}", WebUtility.HtmlEncode(supervisorname));
            body = body.Replace("{UserEmail}", WebUtility.HtmlEncode(userEmail));
            // The year is taken from UTC, so around New Year it can differ from the recipient's
            // local year.
            body = body.Replace("{CurrentYear}", DateTime.UtcNow.Year.ToString());
            // This template joins the ids with ", " while the others use a bare comma.
            body = body.Replace("{ClaimCount}", string.Join(", ", claimIds));
        }

        await _emailSender.SendEmailAsync(to, "User Leave Notification", body);
    }
    public async Task NotifyFollowUp(string email, CancellationToken cancellationToken, string userName, string userEmail, int claimId, string noteDetail)
    {
        var to = email;
        var redirectionUrl = _env.IsDevelopment() ? _configuration["FrontEnd:LocalURL"] : _configuration["FrontEnd:ProdURL"];

        // Failures are swallowed here in the same way as in NotifyLowEfficiency.
        try
        {
            var templatePath = Path.Combine(FolderPath, "FollowUpTemplate.html");
            var completeRedirectionUrl = redirectionUrl + "/insuranceARD1/ar-management/all-claims?pageNo=1&searchTerm=" + Uri.EscapeDataString(userName ?? string.Empty);
            var body = await File.ReadAllTextAsync(templatePath, cancellationToken);
            while (body.Contains("{UserName}"))
            {
                body = body.Replace("{UserName}", WebUtility.HtmlEncode(userName));
                body = body.Replace("{Email}", WebUtility.HtmlEncode(userEmail));
                body = body.Replace("{BaseURL}", WebUtility.HtmlEncode(completeRedirectionUrl));
                // string.Join over a single value just yields that value as text, so claim 42
                // gives "42". The same holds for the note below.
                body = body.Replace("{PendingClaim}", string.Join(",", claimId));
                body = body.Replace("{NoteDetails}", WebUtility.HtmlEncode(string.Join(",", noteDetail)));
            }

            await _emailSender.SendEmailAsync(to, "Follow Up Notification", body);
        }
        catch (Exception e)
        { }
    }

}
