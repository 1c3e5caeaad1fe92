/*
 * Sends one email and returns the outcome as a dynamic ExpandoObject, whose members callers read
 * by name.
 */
using System.Dynamic;

namespace cyrelor.Domain.Interfaces;

public interface IEmailSender
{
    Task<ExpandoObject> SendEmailAsync(string to, string subject, string body);
}
