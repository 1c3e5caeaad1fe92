/*
 * Carries a template file path plus the values to place on it, each positioned by x/y coordinates
 * and page number and typed by FieldType.
 */
using cyrelor.Shared.Enums;

namespace cyrelor.Domain.Dto
{
    public class AppealTemplateDto
    {
        public string? FilePath { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add placeholders without a null check.
        /// </summary>
        public List<AppealFilledTemplateDto> NewPlaceholders { get; set; } = new List<AppealFilledTemplateDto>();
    }
    public class AppealFilledTemplateDto
    {
        public float x { get; set; }
        public float y { get; set; }
        public float PageNumber { get; set; }
        public FieldType FieldType { get; set; }
        public string FieldValue { get; set; }

    }
}
