/*
 * Immutable positional record for one claim document: its id, file name, path, creation time,
 * creator name, and six pre-formatted created and updated date and time strings.
 */
namespace cyrelor.Application.Responses.ClaimResponse;

public record ClaimDocumentResponse(
    Guid id,
    string fileName,
    string filePath,
    DateTime createdAt,
    string createdByName,
    string CreatedAtFormatted,
    string UpdatedAtFormatted,
    string CreatedAtTimeOnlyFormatted,
    string CreatedAtDateOnlyFormatted,
    string UpdatedAtTimeOnlyFormatted,
    string UpdatedAtDateOnlyFormatted);
