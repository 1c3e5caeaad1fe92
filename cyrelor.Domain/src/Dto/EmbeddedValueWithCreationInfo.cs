/*
 * Adds the creation time to the id-and-value pair it inherits.
 */
using System;

namespace cyrelor.Domain.Dto
{
    public class EmbeddedValueWithCreationInfo : EmbeddedValueDto
    {
        public DateTime Created { get; set; }  
    }
}
