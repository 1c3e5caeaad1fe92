/*
 * Response shape for a payer type with its status, creator and assigned users; the user list holds
 * User domain entities rather than DTOs.
 */
using cyrelor.Application.Responses;
using cyrelor.Domain.Entities.UserAggregate;
using System;
using System.Collections.Generic;

namespace cyrelor.Domain.Dto
{
    public class PayerTypeDto : BaseResponse
    {
        public Guid Id { get; set; }
        public Guid FieldId { get; set; }
        public bool? Status { get; set; }
        public string PayerType {  get; set; }
        public string CreatedByName { get; set; }
        public Guid? CreatedById { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Initialised empty so a new instance never has a null user list.
        /// </summary>
        public List<User> AssignedUsers { get; set; } = new List<User>();
    }
}
