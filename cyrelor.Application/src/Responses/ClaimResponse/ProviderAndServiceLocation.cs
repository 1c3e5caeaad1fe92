/*
 * Response types describe a claim's billing and rendering providers, service location and status,
 * set once through init-only properties and then read unchanged.
 */
using cyrelor.Domain.Entities.ClaimAggregate;

namespace cyrelor.Application.Responses.ClaimResponse;

/// <summary>
/// Adds these claim fields to whatever BaseResponse carries.
/// </summary>
public class ProviderAndServiceLocation : BaseResponse
{
    public Provider? BillingProvider { get; init; }
    public Provider? RenderingProvider { get; init; }
    public ServiceLocation? ServiceLocation { get; init; }
    public ClaimsStatus ClaimsStatus { get; init; }
}

public record Provider()
{
    public string? Name { get; init; }
    public string? NPI { get; init; }
    public string? Address { get; init; }
    public string? TaxId { get; init; }
}

/// <summary>
/// Same fields as Provider, kept as a separate type so one isn't passed as the other.
/// </summary>
public record ServiceLocation
{
    public string? Name { get; init; }
    public string? NPI { get; init; }
    public string? Address { get; init; }
    public string? TaxId { get; init; }
}

public record ClaimsStatus
{
    public string? ClaimStatus { get; init; }
    public string? ReasonInAr { get; init; }
    public string? TransferredDepartment { get; init; }
    public string? ResolutiveStep { get; init; }
}

/// <summary>
/// Holds the same four status aspects as ClaimsStatus, but as typed values rather than text.
/// </summary>
public record ClaimStatusDetail()
{
    public ClaimConfigurationReason ClaimConfigurationReason { get; init; }
    public ClaimConfigurationStatus ClaimConfigurationStatus { get; init; }
    public TransferredDepartment TransferredDepartment { get; init; }
    public ResolutiveStep ResolutiveStep { get; init; }
}
