/*
 * Partial ClaimService methods that read or change claim-related data: resolutive steps, claim
 * details, payer types, claim assignments, notes and follow-up alerts. Payer types are stored as
 * values of a module's "Payer Type" claim configuration field. Most methods share one shape. They
 * resolve the caller from _currentUser against the tenant-filtered Users set, delegate the write
 * to _claimRepository and map its integer result to not-found or success. Any exception becomes a
 * server-error result. UpdateClaimDetail chains an approval call when the caller's role is a
 * supervisor role. The static FormatDateTime renders a UTC time in a user Setting's timezone and
 * formats.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.VisualBasic;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Dto;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using System;
using System.Collections.Generic;
using cyrelor.Shared.Result;
using cyrelor.Infrastructure.Services;
using cyrelor.Domain.Entities.UserAggregate;
using MediatR;

using AutoMapper;
using cyrelor.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Enums;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;

using static cyrelor.Domain.Entities.ClaimAggregate.ClaimConfigurationRule;
using System.ComponentModel.Design;
using System.Linq.Expressions;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Lists a module's resolutive steps as id/step pairs for a dropdown, after confirming the
        /// caller exists in the current tenant.
        /// </summary>
        public async Task<ApiResult<ICollection<ResolutiveStepDDL_Response>>> GetResolutiveStepsDdl(Guid appModuleID)
        {
            try
            {
                // The identity from _currentUser is only trusted once the same id is found in the
                // tenant-filtered Users set; a missing row means unauthorized.
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // Loads every step of the given module in the current tenant, with no ordering
                // applied, so the dropdown follows database order.
                var query = await _context.ResolutiveSteps
                    .FilterByTenant(_tenantProvider)
                    .Where(p => p.AppModuleId == appModuleID)
                    .ToListAsync();
                // An empty list gives a not-found result rather than a success with an empty
                // collection, so callers must treat not-found as "no steps".
                if (query == null || query.Count == 0)
                {
                    return ApiResult.ResponseNotFound("No Resolutive Step Found!");
                }
                ICollection<ResolutiveStepDDL_Response> response = new List<ResolutiveStepDDL_Response>();
                foreach (var item in query)
                {
                    // Each entity is reduced to its Id and Step text; no other column reaches the
                    // response.
                    response.Add(new ResolutiveStepDDL_Response(item.Id, item.Step));
                }
                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception e)
            {
                // Prefers the inner exception's message, one level deep, so a wrapped error
                // reports its cause; without an inner exception the outer message is used.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Saves the status, reason, transfer, resolutive-step, follow-up, note and completion
        /// fields of one claim, then auto-approves it when the caller's role supervises approvals.
        /// </summary>
        public async Task<ApiResult> UpdateClaimDetail(UpdateClaimDetailRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();               
                // Role is included with the user; the role id passed below falls back to
                // Guid.Empty when the user has none.
                var user = await _context.Users
                    .Include(u=>u.Role)
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }       
           
                // The repository returns a code and a message: -1 means not found (its message is
                // returned as is), 0 means nothing was updated, any other value continues. The
                // last argument is the claim's current AppModuleId, read in a separate
                // tenant-filtered query; it becomes Guid.Empty if the claim is missing or has no
                // module.
                var (response, message) = await _claimRepository.UpdateClaimDetail(
                    request.Id,
                    request.ClaimConfigurationStatusId,
                    request.ClaimConfigurationReasonId,
                    request.TransferredDepartmentId,
                    request.ResolutiveStepId,
                    request.FollowUpAlertDays,
                    request.Note,
                    userInfo.Id,
                    request.Remarks,
                     request.IsCompleted,
                     user.RoleId ?? Guid.Empty,
                     request.ActionableStepid,
                     // The claim stays in its own module until the transfer is approved.
                     await _context.Claims.FilterByTenant(_tenantProvider).Where(c => c.Id == request.Id).Select(c => c.AppModuleId).FirstOrDefaultAsync() ?? Guid.Empty
                    );
                // For example, a code of -1 for an unknown claim id returns the repository's own
                // message, while 0 prefixes it with "Claim detail not updated.".
                if (response == -1)
                {
                    return ApiResult.ResponseNotFound(message);
                }
                if (response == 0)
                {
                   return ApiResult.ResponseNotFound("Claim detail not updated." + message);
                }

                // Check is supervisor wehn updating the claim detail.
                var userApprovBySuperVisor = await _context.ApprovalManagements.FilterByTenant(_tenantProvider).Where(a=> a.SupervisorRoleId == (user.RoleId ?? Guid.Empty)).ToListAsync();
                // If any ApprovalManagement row in the tenant names the caller's role as
                // SupervisorRoleId, the claim is passed, as a one-element collection, to
                // ApprovePendingClaims. The detail update has already run by then, and the
                // approval's -1 and 0 codes map to not-found the same way as the update's.
                if (userApprovBySuperVisor.Count > 0)
                {
                    var (ApprovalResponse, ApprovalMessage) = await _claimRepository.ApprovePendingClaims([request.Id]);
                    if (ApprovalResponse == -1)
                    {
                        return ApiResult.ResponseNotFound(ApprovalMessage);
                    }
                    if (ApprovalResponse == 0)
                    {
                        return ApiResult.ResponseNotFound("Claim detail not updated." + ApprovalMessage);
                    }
                }
                // Reached either when no supervisor rule matches the caller's role or when the
                // approval returned a code other than -1 or 0.
                return ApiResult.ResponseSuccess("Claim detail updated successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Deletes a payer type by its field-value id through DeleteFieldValue; a result of 0 means
        /// no value was deleted and yields not-found.
        /// </summary>
        public async Task<ApiResult> DeletePayerType(Guid id)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }                

                if (await _claimRepository.DeleteFieldValue(id) == 0)
                {
                    return ApiResult.ResponseNotFound("Unable to delete Payer Type.");
                }
                return ApiResult.ResponseSuccess("Payer type deleted successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Renames a payer type by calling UpdateFieldValue with the request id and the new type
        /// text as the third argument, leaving the other two arguments null.
        /// </summary>
        public async Task<ApiResult> UpdatePayerType(UpdatePayerTypeRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // A payer type is a "Payer Type" field value; renaming it renames its sub-module too.
                if (await _claimRepository.UpdateFieldValue(request.Id, null, request.Type, null) == 0)
                {
                    // A zero count from the repository is reported as not-found, whether the id
                    // was unknown or nothing changed.
                    return ApiResult.ResponseNotFound("Payer type not found to update.");
                }
                return ApiResult.ResponseSuccess("Payer type updated successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Returns the payer types of one module as id/value pairs, without a user check or
        /// try/catch, so query exceptions reach the caller.
        /// </summary>
        public async Task<ApiResult<List<EmbeddedValueDto>>> GetPayerTypes(Guid moduleId )
        {
            // A value counts as a payer type when its field's name, trimmed and lowercased, equals
            // "payer type", so " Payer Type " also matches. A null FieldValue becomes an empty
            // string. The resulting List is converted to the ApiResult return type implicitly.
            return await _context.ClaimConfigurationRuleFieldValues.Include(r => r.ClaimConfigurationRuleField)
          .Include(r => r.CreatedBy)
            .FilterByTenant(_tenantProvider)
          .Where(clm => clm.ClaimConfigurationRuleField.FieldName.Trim().ToLower() == "payer type" && clm.ClaimConfigurationRuleField.ModuleId == moduleId)
          .Select(g => new EmbeddedValueDto
          {
              Id = g.Id,
              Value = g.FieldValue ??  String.Empty
          }).ToListAsync();
        }

        /// <summary>
        /// Adds a payer type by building a field-value request with IsAddingPayerTypeValue set and
        /// handing it to AddFieldValue, whose result is returned unchanged.
        /// </summary>
        public async Task<ApiResult> AddPayerType(AddPayerTypeRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // Payer types are the values of the module's "Payer Type" field, the store the
                // payer-type listings, claims, users and rules use.
                return await AddFieldValue(new AddClaimConfigurationRuleFieldValueRequest { FieldValue = request.Type, ModuleId = request.ModuleId, IsAddingPayerTypeValue = true });
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Assigns a claim to a user within a module through AssignClaimToUserAsync; a result of 0
        /// means no assignment was made and gives not-found.
        /// </summary>
        public async Task<ApiResult> AssignClaimToUser(Guid claimId, Guid userId, Guid moduleId)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                if (await _claimRepository.AssignClaimToUserAsync(claimId, userId, moduleId) == 0)
                {
                    return ApiResult.ResponseNotFound("Claim not assigned.");
                }
                return ApiResult.ResponseSuccess("Claim assigned to user successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }



        /// <summary>
        /// Renders a UTC time as text in the setting's timezone using its date and time formats
        /// joined by a space; bad input raises ArgumentNullException or ArgumentException rather
        /// than returning a result.
        /// </summary>
        public static string FormatDateTime(Setting setting, DateTime dateTime)
        {
            if (setting == null)
                throw new ArgumentNullException(nameof(setting));

            // All three settings are required, because each feeds the timezone lookup or the
            // format string below.
            if (string.IsNullOrEmpty(setting.Timezone) ||
                string.IsNullOrEmpty(setting.DateFormat) ||
                string.IsNullOrEmpty(setting.TimeFormat))
                throw new ArgumentException("Setting properties cannot be null or empty");

            try
            {
                // Find timezone and convert datetime
                TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(setting.Timezone);

                // A value whose Kind is Local or Unspecified is relabeled as UTC without shifting
                // its clock time, so it is always read as UTC. For example, 14:00 of any kind in a
                // UTC+5 zone becomes 19:00.
                DateTime utcDateTime =dateTime.Kind == DateTimeKind.Utc
                    ? dateTime
                    : DateTime.SpecifyKind( dateTime, DateTimeKind.Utc);

                // ConvertTimeFromUtc applies the zone's offset, including daylight saving where
                // the zone has it, for that instant.
                DateTime localDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, timeZone);

                // Combine date and time formats
                string combinedFormat = setting.DateFormat + " " + setting.TimeFormat;

                // With DateFormat "dd/MM/yyyy" and TimeFormat "HH:mm", the format is "dd/MM/yyyy
                // HH:mm"; formatting uses the current culture.
                return localDateTime.ToString(combinedFormat);
            }
            catch (TimeZoneNotFoundException)
            {
                // An unknown timezone id is rethrown as an ArgumentException naming the id; the
                // original exception is not attached.
                throw new ArgumentException($"Invalid timezone: {setting.Timezone}");
            }
            catch (FormatException)
            {
                // A format string that .NET rejects is reported with both format settings in the
                // message.
                throw new ArgumentException(
                    $"Invalid format: DateFormat={setting.DateFormat}, TimeFormat={setting.TimeFormat}");
            }
        }
        /// <summary>
        /// Attaches a note to a claim, recording the caller as author.
        /// </summary>
        public async Task<ApiResult> AddClaimNote(AddClaimNoteRequest request)
        {
            try
            {
                // The request's validator (a note and a claim are required), as the other adds run theirs.
                await request.ValidateAsync();
                // Validation errors return bad-request before any user lookup or write.
                if (!request.IsValid)
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users.FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // CreatedAt uses DateTime.Now, the server's local time, not UTC.
                var note = new cyrelor.Domain.Entities.ClaimAggregate.Note
                {
                    NoteDetail = request.Note,
                    ClaimId = request.ClaimId,
                    CreatedById = userInfo.Id,
                    CreatedAt = DateTime.Now
                };
                // A zero result from AddClaimNote means nothing was saved and is returned as
                // not-found.
                if (await _claimRepository.AddClaimNote(note) == 0)
                {
                    return ApiResult.ResponseNotFound("Notes can not be added.");
                }
                return ApiResult.ResponseSuccess("Notes added successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }


        /// <summary>
        /// Records a follow-up assignment on a claim (note, alert days, date and the user to follow
        /// up) after validating the request.
        /// </summary>
        public async Task<ApiResult> AddClaimFollowUpAlert(AddFollowUpAssignmentRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {                    
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                var userInfo = _currentUser.GetCurrentUser();
                // The user's Setting is loaded with the user, but nothing below reads it.
                var user = await _context.Users.Include(query=>query.Setting)
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    // A missing user returns not-found here, unlike the other methods, which
                    // return unauthorized.
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }                
                var followupAlert = new ClaimFollowUpAssignment 
                { 
                    NoteDetail = request.NoteDetail,
                    ClaimId = request.ClaimId,
                    FollowUpAlertDays = request.FollowUpAlertDays,                  
                    FollowUpDate = request.FollowUpDate,
                    FollowUpUserId = request.FollowUpUserId,                 
                    CreatedById = userInfo.Id,
                    CreatedAt = DateTime.Now
                };
                // The creating user's id is passed both in CreatedById and as a separate argument;
                // a zero result means the assignment was not saved.
                if (await _claimRepository.AddClaimFollowUpAssignmnet(followupAlert,userInfo.Id) == 0)
                {
                    return ApiResult.ResponseNotFound("FollowUp Assignment can not be saved.");
                }
                return ApiResult.ResponseSuccess("FollowUp Assignment added successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }

}
