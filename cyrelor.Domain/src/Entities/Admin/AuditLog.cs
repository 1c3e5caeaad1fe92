using System;

namespace cyrelor.Domain.Entities.Admin
{
    /// <summary>
    /// One audit entry per entity change, with an int key and a tenant scope.
    /// </summary>
    public class AuditLog
    {
        public int Id { get; set; }
        public Guid UserId { get; set; } // Who made the change
        public required string EntityId { get; set; }
        public required string EntityType { get; set; } // Table name
        public required string Action { get; set; } // CRUD operation(e.g., Added, Modified, Deleted)
        public DateTime Timestamp { get; set; } // When the change occurred
        /// <summary>
        /// Serialized JSON of changes, stored as text.
        /// </summary>
        public required string Changes { get; set; } // Serialized JSON of changes
        public Guid TenantId { get; set; } // Associated tenant
    }
}
