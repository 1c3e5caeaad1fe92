/*
 * Carries the fields for editing an existing user, identified by Id. Unlike the create request, it
 * takes a single TeamId rather than an array of team ids.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.User
{
    public class UpdateUserRequest : BaseRequestWithValidation
    {
        public string UserName { get; set; }
        public Guid Id { get; set; }
        public string Email { get; set; }
        public Guid RoleID { get; set; }
        public string Designation { get; set; }
        public string CountryCode { get; set; }
        public string PhoneNumber { get; set; }
        public Guid[] AssignedModuleIds { get; set; }
        public Guid[] AssignedPayerTypeIds { get; set; }
        public Guid TeamId { get; set; }
        /// <summary>
        /// LazyValidator runs the validator named by the type argument, and ValidationResult holds
        /// the outcome for the caller to inspect after awaiting.
        /// </summary>
        public override async Task ValidateAsync() =>
            ValidationResult = await LazyValidator.ValidateAsync<UpdateUserRequestValidator>(this);
    }
}
