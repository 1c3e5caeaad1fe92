/*
 * Records an email subscription: the address, a UTC subscribe time set when the object is created,
 * and an optional unsubscribe time.
 */
using cyrelor.Domain.Entities;
using System;

namespace cyrelor.Domain.Entities.NewsletterAggregate
{
    public class Newsletter : BaseEntity
    {
        public string Email { get; set; } = string.Empty;
        public DateTime SubscribedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Stays null until something sets it.
        /// </summary>
        public DateTime? UnsubscribedAt { get; set; }
    }
}
