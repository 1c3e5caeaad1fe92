/*
 * Pairs a configuration field's id and name with one chosen value and that value's id.
 */
namespace cyrelor.Domain.Dto
{
    public class ClaimConfigFieldsDto
    {
        public Guid FieldValueId { get; set; }
        public Guid FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
