/*
 * Declares asynchronous team administration: create, update, delete by Guid, single lookup, paged
 * search and a TeamResponseForDDL list. Each result comes wrapped in ApiResult.
 */
using cyrelor.Shared.Abstractions;
using cyrelor.Application.Requests.Team;
using cyrelor.Shared.Result;
using System.Threading.Tasks;
using System;
using cyrelor.Shared.Extensions;
using cyrelor.Application.Responses.Team;
using cyrelor.Shared.Enums;
using System.Collections.Generic;

namespace cyrelor.Application.Interfaces
{
    public interface IAdminTeamService : IAppService
    {
        Task<ApiResult> CreateTeam(CreateTeamRequest request);
        /// <summary>
        /// The paged request and response share TeamSearchOptions as their type argument.
        /// </summary>
        Task<ApiResult<SearchPageResponse<TeamSearchOptions>>> GetTeams(SearchPageRequest<TeamSearchOptions> request);
        Task<ApiResult<ICollection<TeamResponseForDDL>>> GetTeamsForDDL();
        Task<ApiResult<TeamResponse>> GetTeamById(Guid Id);
        Task<ApiResult> DeleteTeam(Guid Id);
        Task<ApiResult> UpdateTeam(UpdateTeamRequest team);
    }
}
