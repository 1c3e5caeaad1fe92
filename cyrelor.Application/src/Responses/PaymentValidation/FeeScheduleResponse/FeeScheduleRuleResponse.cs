/*
 * Immutable record describing one fee schedule rule, its creator and active flag, with creation
 * and update times also supplied as preformatted strings.
 */
namespace cyrelor.Application.Responses.PaymentValidation.FeeScheduleResponse
{
    /// <summary>
    /// Positional record, so equality compares all eleven values.
    /// </summary>
    public record FeeScheduleRuleResponse(
        Guid Id,
        string feeScheduleName,
        DateTime createdAt,
        string createdByName,
        bool isActive,
        string CreatedAtFormatted,
        string UpdatedAtFormatted,
        string CreatedAtTimeOnlyFormatted,
        string CreatedAtDateOnlyFormatted,
        string UpdatedAtTimeOnlyFormatted,
        string UpdatedAtDateOnlyFormatted
        );
}
