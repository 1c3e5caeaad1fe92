/*
 * Accident and policy details for one appeal, plus an optional appeal script, stored apart from
 * the Appeal row and joined by AppealId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class AppealDetails : BaseEntity, IAggregateRoot
    {
        public DateTime DateOfAccident { get; set; }
        public string MVANumber { get; set; } = string.Empty; // Motor Vehicle Accident Number
        public string PolicyNumber { get; set; } = string.Empty;
        public string? AttorneyInformation { get; set; }
        public AppealScript? AppealScript { get; set; }
        [ForeignKey("Id")]
        public Guid? AppealScriptId { get; set; }

        public Appeal? Appeal { get; set; }
        [ForeignKey("Id")]
        public Guid AppealId { get; set; }
    }
}
