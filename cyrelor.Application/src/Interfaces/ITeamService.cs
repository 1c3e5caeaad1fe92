/*
 * Declares the team contract for creating, updating, deleting and reading teams by id, plus a
 * paged team search and a dropdown collection.
 */
using cyrelor.Application.Requests.Team;
using cyrelor.Application.Responses.Team;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface ITeamService : IAppService
    {
        Task<ApiResult> CreateTeam(CreateTeamRequest request);
        Task<ApiResult<SearchPageResponse<TeamSearchOptions>>> GetTeams(SearchPageRequest<TeamSearchOptions> request);
        /// <summary>
        /// Returns the compact TeamResponseForDDL shape rather than full TeamResponse objects.
        /// </summary>
        Task<ApiResult<ICollection<TeamResponseForDDL>>> GetTeamsForDDL();
        Task<ApiResult<TeamResponse>> GetTeamById(Guid Id);
        Task<ApiResult> DeleteTeam(Guid Id);
        Task<ApiResult> UpdateTeam(UpdateTeamRequest team);
    }
}
