/*
 * A positional record, so both values are set through the constructor and instances compare by
 * value.
 */
using System;

namespace cyrelor.Domain.Dto
{
    public record FieldValueDto(Guid Id, string FieldValue); 
}
