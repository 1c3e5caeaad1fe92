/*
 * Immutable record of a modifier, its multiplication factor held as text, creator and active flag.
 */
using cyrelor.Application.Responses;

namespace cyrelor.Application.Responses.PaymentValidation.Modifier
{
    public record ModifierResponse(Guid id, string modifierName, string multiplicationfactor, string createdByName, DateTime createdAt, bool isActive);
}
