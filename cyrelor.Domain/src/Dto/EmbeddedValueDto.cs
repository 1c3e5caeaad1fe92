/*
 * Pairs an identifier with a string value, as used for workload rule fields and field values.
 */
using System;

namespace cyrelor.Domain.Dto
{
    public class EmbeddedValueDto
    {
        public Guid Id { get; set; }

        public string Value { get; set; } 
    }
}
