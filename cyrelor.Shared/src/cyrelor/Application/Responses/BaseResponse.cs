/*
 * Base for response types, carrying preformatted date and time texts that start empty, never null,
 * until set.
 */
namespace cyrelor.Application.Responses;

public class BaseResponse
{
    public string CreatedAtFormatted { get; set; } = "";
    public string UpdatedAtFormatted { get; set; } = "";
    public string CreatedAtTimeOnlyFormatted { get; set; } = "";
    public string CreatedAtDateOnlyFormatted { get; set; } = "";
    public string UpdatedAtTimeOnlyFormatted { get; set; } = "";
    public string UpdatedAtDateOnlyFormatted { get; set; } = "";
}
