/*
 * Part of the claim service covering per-tab claim counts and reason status updates; both methods
 * finish without awaiting anything, with the count method yielding an empty list and the update
 * reporting success.
 */
using AutoMapper;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses;
using ClaimResponse = cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        private async Task<List<ClaimResponse.TabbedClaimCount>> GetClaimCountForEachTabAsync(string userRole)
        {
            List<ClaimResponse.TabbedClaimCount> result = new();

            return result;
        }
        public async Task<ApiResult> UpdateReasonStatusAsync(string reasonId, ClaimsReasonStatusEnum newStatus)
        {
            try
            {
                return ApiResult.ResponseSuccess("Reason Status Updated Successfully!");
            }
            catch (Exception ex)
            {
                // Failures come back as a server-error result instead of being thrown, and the
                // inner exception's message is used when there is one so the root cause reaches
                // the caller.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
