using Ardalis.GuardClauses;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Data.Repositories.Common;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
    }
}
