/*
 * Init-only records hold a claim's patient and payer details for a response; every field is
 * nullable, so any may be missing.
 */
namespace cyrelor.Application.Responses.ClaimResponse;

public record PatientAndPayerInformation
{
    public Patient? Patient { get; init; }
    public Payer? ResponsiblePayer { get; init; }
    public Payer? PrimaryPayer { get; init; }
    public Payer? SecondaryPayer { get; init; }
}

public record Patient
{
    public string? PatientName { get; init; }
    public string? Address { get; init; }
    /// <summary>
    /// Held as text; no date format is checked.
    /// </summary>
    public string? DateOfBirth { get; init; }
}

public record Payer
{
    public string? Name { get; init; }
    public string? CarrierId { get; init; }
    public string? PayerType { get; init; }
}
