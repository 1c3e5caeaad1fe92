/*
 * Requires creator and last-updater users, each paired with a Guid key that ForeignKey links to
 * its navigation property for Entity Framework.
 */
using cyrelor.Domain.Entities.UserAggregate;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Interfaces
{
    public interface ITrackable
    {
        [ForeignKey("CreatedBy")]
        public Guid CreatedById { get; set; }
        public User CreatedBy { get; set; }

        /// <summary>
        /// Non-nullable, so it holds a value, Guid.Empty if never set, even before any update.
        /// </summary>
        [ForeignKey("UpdatedBy")]
        public Guid UpdatedById { get; set; }
        public User UpdatedBy { get; set; }

    }
}
