/*
 * Settable data shape describing one claim: identifier, configuration status and reason, resolving
 * step, department and notes.
 */
namespace cyrelor.Application.Responses.ClaimResponse;

public class ClaimDetailsResponse
{
    public Guid Id { get; set; }
    public string ClaimConfigurationStatus { get; set; } = string.Empty;
    public string ClaimConfigurationReason { get; set; } = string.Empty;
    public string ResolutiveStep { get; set; } = string.Empty;
    public string TransferredDepartment { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null until assigned.
    /// </summary>
    public List<string> Notes { get; set; } = [];
}
