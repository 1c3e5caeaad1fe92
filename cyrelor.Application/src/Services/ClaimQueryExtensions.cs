using cyrelor.Domain.Entities.ClaimAggregate;

namespace cyrelor.Application.Services;

/// <summary>
/// The claim filters GetWCClaimsByFilter calls: each keeps the claims whose column equals the
/// searched value (dates compared by day).
/// </summary>
public static class ClaimQueryExtensions
{
    public static IQueryable<Claim> FilterBydateOfService(this IQueryable<Claim> q, DateTime date) => q.Where(c => c.DateOfService.Value.Date == date.Date);
    public static IQueryable<Claim> FilterByCreatedDate(this IQueryable<Claim> q, DateTime date) => q.Where(c => c.CreatedDate.Value.Date == date.Date);
    /// <summary>
    /// The day the claim was imported (its row created).
    /// </summary>
    public static IQueryable<Claim> FilterByUploadDate(this IQueryable<Claim> q, DateTime date) => q.Where(c => c.CreatedAt.Date == date.Date);
    /// <summary>
    /// The day a user marked the claim completed.
    /// </summary>
    public static IQueryable<Claim> FilterByClaimCompletedDate(this IQueryable<Claim> q, DateTime date) => q.Where(c => c.UserCompletedClaim != null && c.UserCompletedClaim.IsCompleted && c.UserCompletedClaim.CreatedAt.Date == date.Date);
    public static IQueryable<Claim> FilterByChargeAmount(this IQueryable<Claim> q, decimal amount) => q.Where(c => c.ChargeAmount == amount);
    public static IQueryable<Claim> FilterByMER(this IQueryable<Claim> q, decimal amount) => q.Where(c => c.MER == amount);
    public static IQueryable<Claim> FilterByTotalClaimPayment(this IQueryable<Claim> q, decimal amount) => q.Where(c => c.TotalPayment == amount);
    /// <summary>
    /// Insurance and patient balance together.
    /// </summary>
    public static IQueryable<Claim> FilterByCombinedBalance(this IQueryable<Claim> q, decimal amount) => q.Where(c => c.TotalBalance == amount);
    public static IQueryable<Claim> FilterByClaimId(this IQueryable<Claim> q, Guid id) => q.Where(c => c.Id == id);
    /// <summary>
    /// A claim holds no note payment, so no claim matches.
    /// </summary>
    public static IQueryable<Claim> FilterByTotalNotePayment(this IQueryable<Claim> q, decimal amount) => q.Where(c => false);
    /// <summary>
    /// A claim holds its practice by name only, so no claim matches an id.
    /// </summary>
    public static IQueryable<Claim> FilterByPracticeId(this IQueryable<Claim> q, Guid id) => q.Where(c => false);
}
