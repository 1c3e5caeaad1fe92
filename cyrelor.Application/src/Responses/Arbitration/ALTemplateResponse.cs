/*
 * Positional record for one template's id, name, timestamps and active flag.
 */
namespace cyrelor.Application.Responses.Arbitration;

public record ALTemplateResponse
(
    Guid id,
    string templateName,
    DateTime createdAt,
    DateTime? updatedAt,
    bool isActive
);
