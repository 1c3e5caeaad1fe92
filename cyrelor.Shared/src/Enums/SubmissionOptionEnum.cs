/*
 * Ways to submit: payer portal, fax or mail.
 */
namespace cyrelor.Shared.Enums;

public enum SubmissionOptionEnum
{
  PayerPortal,
  Fax,
  Mail
}
