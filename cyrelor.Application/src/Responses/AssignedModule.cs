/*
 * Carries a module's optional id and name for embedding in responses.
 */
using System;

namespace cyrelor.Application.Responses
{
    public sealed class AssignedModule
    {
        public Guid? Id { get; set; }
        public string? Name { get; set; }

    }
}
