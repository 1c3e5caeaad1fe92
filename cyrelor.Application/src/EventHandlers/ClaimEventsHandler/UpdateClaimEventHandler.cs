/*
 * Reacts to a claim-update domain event by trying to assign the claim to one user, but only when
 * the claim's module has changed. Handle compares the stored row with the incoming claim.
 * AssignClaimsToUsersAsync then builds an in-memory tally of pending assignments for eligible
 * users in the current tenant. It walks the tenant's workload rules and picks the first user whose
 * role, payer type and remaining daily capacity fit. ApplyWorkloadManagementRules maps each rule
 * field to a claim property by reflection, and Evaluate compares the values as text or numbers.
 * The assignment is only added to the shared DatabaseContext and is not saved here.
 */
using MediatR;
using Microsoft.AspNetCore.Http;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Entities.UserAggregate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Dto;
using cyrelor.Infrastructure.BackgroundJobs;
using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;
using System.Security.Cryptography;
using cyrelor.Infrastructure.Data.Context;
using Microsoft.Extensions.Options;

namespace cyrelor.Application.EventHandlers.ClaimEventsHandler;

public class UpdateClaimEventHandler : INotificationHandler<UpdateClaimDomainEvent>
{
    private DatabaseContext _context;
    private readonly IWorkloadRepository _workloadRepository;
    private readonly ITenantProvider _tenantProvider;
    private readonly ILogger<UpdateClaimEventHandler> _logger;
    /// <summary>
    /// Only the context and the workload repository are null-checked; a null tenant provider or
    /// logger fails later, on first use.
    /// </summary>
    public UpdateClaimEventHandler(DatabaseContext context, IWorkloadRepository workloadRepository, ITenantProvider tenantProvider, ILogger<UpdateClaimEventHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _workloadRepository = workloadRepository ?? throw new ArgumentNullException(nameof(workloadRepository));
        _tenantProvider = tenantProvider;
        _logger = logger;
    }
    public async Task Handle(UpdateClaimDomainEvent notification, CancellationToken cancellationToken)
    {
        // The save that publishes the event has not run yet, so the stored row still holds the
        // module the claim leaves.
        var existingClaim = await _context.Claims.AsNoTracking().FirstOrDefaultAsync(c => c.Id == notification.claim.Id, cancellationToken);
        // A claim with no stored row gets no assignment from this handler.
        if (existingClaim != null)
        {
            // Assignment runs only when the stored module differs from the incoming one.
            if (existingClaim.AppModuleId != notification.claim.AppModuleId)
            {
                await AssignClaimsToUsersAsync(notification.claim);
            }

        }
    }
    /// <summary>
    /// Candidates are the tenant's users; each workload rule is a role plus field conditions, and
    /// the first matching rule that finds a user with spare capacity wins.
    /// </summary>
    private async Task AssignClaimsToUsersAsync(Claim claim)
    {
        List<ClaimAssignment> claimAssignments = new List<ClaimAssignment>();
        var workloadManagement = await _workloadRepository.GetWorkLoadManagement(_tenantProvider.GetCurrentTenantId());
        List<UserAssignedClaims> userAssignedClaims = new List<UserAssignedClaims>();
        // Keeps users of the current tenant, drops one fixed role, and drops anyone on a full-day
        // leave covering today's local date; users on half leave stay in. The includes load the
        // leaves and payer types used below.
        var users = await _context.Users.Where(u => u.RoleId != Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A") && u.TenantId == _tenantProvider.GetCurrentTenantId() && !(u.UserLeaves.Any(ul => ul.StartDate <= DateTime.Now.Date && ul.EndDate >= DateTime.Now.Date && !ul.IsHalfLeave))).Include(u => u.UserLeaves).Include(x => x.Role).Include(x => x.UserPayerTypes).ThenInclude(x => x.PayerType)
    .ToListAsync();
        if (users.Count > 0)
        {
            foreach (var user in users)
            {
                // Counts every pending, not deleted assignment of the user, whatever its date or
                // module. The rows are loaded only for their count.
                var claimAssignmentCount = await _context.ClaimAssignments.Where(ca => !ca.IsDeleted && ca.AssignedUserId == user.Id && ca.Status == "Pending").Include(x => x.Claim).ToListAsync();
                // IsHalfLeave comes from the first leave covering today. A user with a null RoleId
                // makes the Guid cast throw.
                userAssignedClaims.Add(new UserAssignedClaims { Id = user.Id, AssignedClaimsCount = claimAssignmentCount.Count, PayerTypes = user.UserPayerTypes.Select(p => new EmbeddedValueDto { Id = p.PayerType.Id, Value = p.PayerType.FieldValue }).ToList(), RoleId = (Guid)user.RoleId, IsHalfLeave = user.UserLeaves != null && user.UserLeaves.Any() ? user.UserLeaves.Where(ul => ul.StartDate <= DateTime.Now.Date && ul.EndDate >= DateTime.Now.Date).FirstOrDefault()?.IsHalfLeave ?? false : false });
            }
        }
        // With no workload rules nothing is added, even if users exist.
        if (workloadManagement != null && workloadManagement.Any())
        {
            foreach (var workload in workloadManagement)
            {
                //check per day capacity
                var perDayCapacityForUsers = await _context.Roles.Where(p => p.Id == workload.RoleId).Select(p => p.PerDayClaimCapcacity).FirstOrDefaultAsync();
                // A role with no capacity or a capacity of zero cannot take claims, so its rule is
                // skipped.
                if (perDayCapacityForUsers != null && perDayCapacityForUsers != 0)
                {
                    try
                    {
                        // The field conditions are checked before the module. A rule whose module
                        // differs from the claim's, or whose conditions fail, moves on to the next
                        // rule.
                        if (await ApplyWorkloadManagementRules(claim, workload) == Guid.Empty || claim.AppModuleId != workload.AppModuleId)
                        {
                            Console.WriteLine(workload.Id + "not applicable");
                            continue;
                        }
                        try
                        {
                            // Once an assignment exists for this claim, later rules add nothing.
                            // The first applicable rule, in repository order, decides.
                            if (!claimAssignments.Exists(p => p.ClaimId == claim.Id))
                            {
                                // Takes the first user in query order with the rule's role, a
                                // payer type matching the claim's (trimmed, case-insensitive; any
                                // when the claim has none), and room left. With capacity 10, a
                                // full-day user needs fewer than 10 pending and a half-leave user
                                // fewer than 5.
                                var assignedUser = userAssignedClaims.Where(u => u.RoleId == workload.RoleId && (claim.PayerType != null ? u.PayerTypes.Any(p => p.Value.ToLower().Trim() == claim.PayerType.ToLower().Trim()) : true) && (!u.IsHalfLeave ? u.AssignedClaimsCount < perDayCapacityForUsers : u.AssignedClaimsCount < (perDayCapacityForUsers / 2))).FirstOrDefault();
                                if (assignedUser != null)
                                {
                                    // Keeps the tally in step with the assignment just created.
                                    userAssignedClaims.Find(x => x.Id == assignedUser.Id).AssignedClaimsCount += 1;
                                    claimAssignments.Add(new ClaimAssignment
                                    {
                                        AssignedUserId = assignedUser.Id,
                                        ClaimId = claim.Id,
                                        CreatedAt = DateTime.UtcNow,
                                        ImportedBy = claim.CreatedBy,
                                        IsDeleted = claim.IsDeleted,
                                        AppModuleId = (Guid)claim.AppModuleId,
                                        PayerTypeId = claim.PayerTypeId ?? Guid.Empty,
                                        TenantId = _tenantProvider.GetCurrentTenantId()
                                    });
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    catch (Exception ex)
                    { _logger.LogInformation("ClaimRepository > AssignClaimToUsersAsync"); }
                }
            }

            // Added only when at least one workload rule exists; the save that published the event
            // stores them with the claim. At most one assignment is added per claim.
            await _context.ClaimAssignments.AddRangeAsync(claimAssignments);
        }
    }
    /// <summary>
    /// All details must pass, so they are combined with AND. A rule with no details passes and
    /// returns its RoleId. A failing rule returns Guid.Empty.
    /// </summary>
    private async Task<Guid> ApplyWorkloadManagementRules(Claim claim, WorkLoadManagementDto workLoadManagementRule)
    {
        foreach (var rule in workLoadManagementRule.WorkLoadManagementRuleDetails)
        {
            // Removes spaces from the field label and takes the first reflected property whose
            // name contains it, ignoring case. For example, "Payer Type" becomes "PayerType",
            // which can also match a longer name such as PayerTypeId.
            var claimProperty = claim.GetType().GetProperties().FirstOrDefault(p => p.Name.Contains(rule.ClaimConfigurationRuleField.Value.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            if (claimProperty != null)
            {
                var fieldValue = claimProperty.GetValue(claim);
                if (fieldValue != null && Evaluate(fieldValue, rule.ClaimConfigurationRuleFieldValue, rule.LogicalOperator, rule.MinRangeValue, rule.MaxRangeValue, rule.OtherFieldValue))
                {
                    continue;
                }
            }
            return Guid.Empty;
        }
        return workLoadManagementRule.RoleId;
    }

    /// <summary>
    /// Both sides are compared as strings. The operator is matched case-insensitively, and a null
    /// operator falls to false.
    /// </summary>
    private static bool Evaluate(object fieldValue, EmbeddedValueDto rule, string operation, string? minRangeValue, string? maxRangeValue, string? otherFieldValue)
    {
        if (fieldValue == null)
            return false;

        string fieldValueStr = fieldValue.ToString();
        string ruleValueStr = rule != null ? rule.Value : string.Empty;

        switch (operation?.ToLowerInvariant())
        {
            case "equals":
            case "==":
            case "=":
                // Matches the rule value or, when the rule value is non-empty, the alternate
                // value. For example, a field "Medicare" with rule "Medicaid" and alternate
                // "Medicare" gives true.
                return string.Equals(fieldValueStr, ruleValueStr, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(ruleValueStr) && string.Equals(fieldValueStr, otherFieldValue, StringComparison.OrdinalIgnoreCase));

            case "contains":
                return fieldValueStr.Contains(ruleValueStr, StringComparison.OrdinalIgnoreCase);

            case "!=":
            case "notequals":
                return !string.Equals(fieldValueStr, ruleValueStr, StringComparison.OrdinalIgnoreCase);

            case "startswith":
                return fieldValueStr.StartsWith(ruleValueStr, StringComparison.OrdinalIgnoreCase);

            case "endswith":
                return fieldValueStr.EndsWith(ruleValueStr, StringComparison.OrdinalIgnoreCase);

            // Inclusive on both ends: min 100, max 500 and field 250 give true. A non-numeric
            // field gives false, but a null or non-numeric bound throws.
            case "between":
                return double.TryParse(fieldValueStr, out var fVal) && fVal >= double.Parse(minRangeValue!) && fVal <= double.Parse(maxRangeValue!);

            case ">":
            case "<":
            case ">=":
            case "<=":
                // If either side is not numeric, the comparison is false rather than a text
                // comparison.
                if (double.TryParse(fieldValueStr, out var fieldVal) && double.TryParse(ruleValueStr, out var ruleVal))
                {
                    // These symbols are unchanged by lowercasing, so matching on the original
                    // operator string reaches the same arms.
                    return operation switch
                    {
                        ">" => fieldVal > ruleVal,
                        "<" => fieldVal < ruleVal,
                        ">=" => fieldVal >= ruleVal,
                        "<=" => fieldVal <= ruleVal,
                        _ => false,
                    };
                }
                return false;

            default:
                return false;
        }
    }
}
