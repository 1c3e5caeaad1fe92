/*
 * Runs the scheduled claim jobs: automatic assignment of claims to users by workload rules and
 * per-day capacity, reassignment of claims whose follow-up watch has lapsed, and emails about
 * follow-ups, user performance and users who seem absent. Each public job opens its own DI scope
 * to get a fresh DatabaseContext. All jobs except the absence check build one BackgroundJob
 * record, add it with its outcome at the end, and save it. Assignment runs through AssignClaims
 * and AssignClaimsForTenants, or through the public AssignClaimsToUsers and
 * AssignClaimsBasedOnClaimList. Both paths group claims by app module, count each user's pending
 * work, then pass the claims through the private AssignClaimsToUsers, ApplyWorkloadManagementRules
 * and Evaluate. The new ClaimAssignment rows are saved together with the job record.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.BackgroundJobs.EmailNotifications;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using System.Linq.Expressions;
using System.Reflection;

namespace cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob
{
    /// <summary>
    /// The only instance state is the two injected fields. Each job creates a new scope, so every
    /// run gets its own DatabaseContext and change tracker, and no context is held between calls.
    /// </summary>
    public class ClaimAssignmentService: IClaimAssignmentService, IAppService
    {
        /// <summary>
        /// Used only to create scopes. Nothing here keeps a DatabaseContext in a field.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// Shared by all the email jobs. Every call passes CancellationToken.None, so a send cannot
        /// be cancelled from here.
        /// </summary>
        private readonly IEmailNotificationPublisher _notificationPublisher;

        /// <summary>
        /// For each non-deleted user whose role has an approval management entry, this counts the
        /// user's assignments that are completed and were created in the last 24 hours. If the
        /// count is above the role's PerDayClaimCapcacity, it sends a high-efficiency email.
        /// Otherwise, if the user's oldest assignment is at least 24 hours old, it sends a
        /// low-efficiency email. The supervisor is looked up among the same loaded users.
        /// </summary>
        public async Task SendPerformanceNotification()
        {
            // The scope, and with it the context, is disposed when the method returns, after the
            // final save.
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            // The record is added to the context only at the end, so each run writes one row,
            // marked either succeeded or failed.
            var backgroundJob = new cyrelor.Domain.Entities.BackgroundJob.BackgroundJob
            {
                JobName = "SendPerformanceNotification",
                ClaimAssignments = 0,
                ClaimIds = string.Empty,
                StartedAt = DateTime.UtcNow,
            };

            try
            {
                // Email is included for the address fallbacks and Role for the per-day capacity
                // read in the loop.
                var allUsers = await context.Users
                    .Where(u => !u.IsDeleted)
                    .Include(u => u.Email)
                    .Include(u => u.Role)
                    .ToListAsync();

                var approvalManagements = await context.ApprovalManagements
                    .Where(x => !x.IsDeleted)
                    .ToListAsync();

                var alluserIds = allUsers.Select(u => u.Id).ToList();

                // This loads every assignment of these users once, with no filter on status or
                // deletion. The loop then filters it in memory per user instead of querying per
                // user. The "last 24 hours" tests use the assignment's CreatedAt, not a completion
                // time.
                var allUserAssignments = context.ClaimAssignments
                    .Where(x => x.AssignedUserId != null && alluserIds.Contains(x.AssignedUserId.Value))
                    .Include(x => x.Claim)
                    .ToList();

                foreach (var user in allUsers)
                {
                    // The first matching entry wins. A user whose role has no entry gets no email
                    // at all.
                    var userApprovalManagement = approvalManagements.Where(ap => ap.RoleId == user.RoleId && !ap.IsDeleted).FirstOrDefault();
                                    
                    if (userApprovalManagement != null)
                    {
                        // The supervisor is the first loaded user holding the supervisor role. If
                        // several users share that role, the load order decides who it is.
                        var userSupervisor = allUsers.FirstOrDefault(x => x.RoleId == userApprovalManagement.SupervisorRoleId);

                        //previous day completed
                        var yesterdayCompletedClaims = allUserAssignments.Where(x => x.AssignedUserId == user.Id && x.Status.ToLower() == "completed" && IsClaimFromLast24Hours(x.CreatedAt)).ToList();

                        //previous day earliest claim
                        var previousDayEarliestClaim = allUserAssignments.Where(x => x.AssignedUserId == user.Id).OrderBy(c => c.CreatedAt).FirstOrDefault();

                        int perDayCBP = yesterdayCompletedClaims.Count;
                        var userCapacity = user.Role.PerDayClaimCapcacity;
                        // Example: 12 completed against a capacity of 10 gives the high-efficiency
                        // email. Exactly 10 against 10 does not, and falls through to the age
                        // check. A null capacity also falls through, because the lifted comparison
                        // with null is false.
                        if (perDayCBP > userCapacity && userCapacity.HasValue)
                        {
                            // The recipient falls back to a fixed address when the supervisor's
                            // address is empty. The user's display name falls back to the
                            // username's UniqueName. The list holds the claim IDs counted above.
                            await _notificationPublisher.NotifyHighEfficiency(!string.IsNullOrEmpty(userSupervisor.Email.Address) ? userSupervisor.Email.Address : "supervisor@company.example", CancellationToken.None, !string.IsNullOrEmpty(user.FullName) ? user.FullName : user.Username.UniqueName, user.Email.Address, yesterdayCompletedClaims.Select(c => c.Claim.ClaimID).ToList());
                        }
                        else if (previousDayEarliestClaim != null && IsClaimOlderThanOneDay(previousDayEarliestClaim.CreatedAt))
                        {
                            // Unlike the high-efficiency email, this list holds all of the user's
                            // assignments, whatever their status or age.
                            await _notificationPublisher.NotifyLowEfficiency(!string.IsNullOrEmpty(userSupervisor.Email.Address) ? userSupervisor.Email.Address : "supervisor@company.example", CancellationToken.None, !string.IsNullOrEmpty(user.FullName) ? user.FullName : user.Username.UniqueName, user.Email.Address, allUserAssignments.Where(x => x.AssignedUserId == user.Id).Select(c => c.Claim.ClaimID).ToList());
                        }
                    }
                }

                // Success is recorded only after the loop has finished. If any email throws,
                // control jumps to the catch, and emails already sent stay sent.
                backgroundJob.IsSucceeded = true;
                backgroundJob.ErrorMessage = string.Empty;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // The catch saves the same record with the exception message. If this save fails
                // too, the exception leaves the method.
                backgroundJob.IsSucceeded = false;
                backgroundJob.ErrorMessage = ex.Message;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Sends one email for each undeleted, unsent follow-up whose FollowUpDate falls on today's
        /// UTC date. It then marks the follow-up sent and starts its watch. AssignOnFollowUpFailure
        /// later acts on watches that are at least 30 minutes old and have seen no activity since.
        /// </summary>
        public async Task SendFollowUpNotification()
        {
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            var backgroundJob = new cyrelor.Domain.Entities.BackgroundJob.BackgroundJob
            {
                JobName = "SendFollowUpNotification",
                ClaimAssignments = 0,
                ClaimIds = string.Empty,
                StartedAt = DateTime.UtcNow,
            };

            try
            {
                // Only today's date matches. A follow-up dated on an earlier day that was never
                // sent is not picked up by this query.
                var allFollowUps = await context.ClaimFollowUpAssignments
                                               .Include(u => u.Claim)
                                               .Include(u => u.FollowUpUser)
                                               .Where(u => !u.IsDeleted && !u.IsFollowUpSent && u.FollowUpDate.Date == DateTime.UtcNow.Date)
                                               .ToListAsync();

                foreach (var followUp in allFollowUps)
                {
                    var user = followUp.FollowUpUser;

                    // The email goes to the follow-up user, with a fixed fallback address when
                    // theirs is empty. The claim's ClaimID and the note text are passed along.
                    await _notificationPublisher.NotifyFollowUp(!string.IsNullOrEmpty(user.Email.Address) ? user.Email.Address : "supervisor@company.example", CancellationToken.None, !string.IsNullOrEmpty(user.FullName) ? user.FullName : user.Username.UniqueName, user.Email.Address, followUp.Claim.ClaimID, followUp.NoteDetail);

                    // IsFollowUpSent stops the next run from sending again. InWatch and
                    // WatchStartedAt start the 30-minute window used by AssignOnFollowUpFailure.
                    followUp.IsFollowUpSent = true;
                    followUp.InWatch = true;
                    followUp.WatchStartedAt = DateTime.UtcNow;
                }

                // The follow-ups were loaded by this context, so their changes are tracked.
                // UpdateRange marks them modified for the single save below.
                if (allFollowUps.Count > 0)
                    context.ClaimFollowUpAssignments.UpdateRange(allFollowUps);

                backgroundJob.IsSucceeded = true;
                backgroundJob.ErrorMessage = string.Empty;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                // This save's errors are swallowed. When it fails, neither the job row nor the
                // sent flags are stored, the outer catch is not reached, and the same follow-ups
                // match again on a later run that day.
                try
                {
                    await context.SaveChangesAsync();
                }
                catch (Exception)
                {

                }
            }
            catch (Exception ex)
            {
                backgroundJob.IsSucceeded = false;
                backgroundJob.ErrorMessage = ex.Message;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Finds follow-up watches that started at least 30 minutes ago, where neither the
        /// follow-up, its claim nor any note on the claim shows activity in that window. It ends
        /// those watches and hands their claims, tenant by tenant, to the public
        /// AssignClaimsToUsers for reassignment.
        /// </summary>
        public async Task AssignOnFollowUpFailure()
        {
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            var backgroundJob = new cyrelor.Domain.Entities.BackgroundJob.BackgroundJob
            {
                JobName = "AssignOnFollowUpFailure",
                ClaimAssignments = 0,
                ClaimIds = string.Empty,
                StartedAt = DateTime.UtcNow,
            };

            try
            {
                // This offset gives the cutoff, now minus 30 minutes. Every time test in the query
                // below uses it.
                var mins = -30.0;
                // Example: a watch started 40 minutes ago is excluded if its claim was updated 10
                // minutes ago. It is also excluded if a note was created on the claim 20 minutes
                // ago. With no change since before the cutoff, it is selected.
                var expiredWatches = await context.ClaimFollowUpAssignments
                    .Include(x => x.Claim)
                        .ThenInclude(f => f.Notes)
                    .Include(f => f.FollowUpUser)
                    .Where(f =>
                        f.InWatch &&
                        f.WatchStartedAt != null &&
                        f.WatchStartedAt <= DateTime.UtcNow.AddMinutes(mins) &&
                        !f.IsDeleted &&
                        (f.Claim.UpdatedAt == null || f.Claim.UpdatedAt <= DateTime.UtcNow.AddMinutes(mins)) &&
                        (f.UpdatedAt == null || f.UpdatedAt <= DateTime.UtcNow.AddMinutes(mins)) &&
                        f.CreatedAt <= DateTime.UtcNow.AddMinutes(mins) &&
                        !f.Claim.Notes.Any(n => n.CreatedAt > DateTime.UtcNow.AddMinutes(mins) && (n.UpdatedAt == null || n.UpdatedAt > DateTime.UtcNow.AddMinutes(mins))))
                    .ToListAsync();

                // Clearing the watch stops the same follow-up from matching on the next run.
                foreach (var followUp in expiredWatches)
                {
                    followUp.InWatch = false;
                    followUp.WatchStartedAt = null;
                }

                var claims = expiredWatches
                    .Where(f => f.Claim != null)
                    .Select(f => f.Claim!)
                    .ToList();

                if (claims.Count > 0)
                {
                    // Grouping is needed because AssignClaimsToUsers applies the first claim's
                    // tenant to the whole list. Each call uses its own scope and context and saves
                    // its own assignments and job row, before this context saves the cleared
                    // watches.
                    foreach (var tenantClaims in claims.GroupBy(c => c.TenantId))
                        await AssignClaimsToUsers(tenantClaims.ToList());
                }

                // This save stores the cleared watch flags. If it throws, the catch records a
                // failure, but assignments saved by the calls above remain.
                if (expiredWatches.Count > 0)
                {
                    await context.SaveChangesAsync();
                }

                backgroundJob.IsSucceeded = true;
                backgroundJob.ErrorMessage = string.Empty;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                backgroundJob.IsSucceeded = false;
                backgroundJob.ErrorMessage = ex.Message;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Emails a supervisor about each user who has not logged in within 48 hours, listing that
        /// user's assigned claim IDs. Unlike the other jobs, it writes no BackgroundJob row and has
        /// no try/catch, so any exception propagates to the caller.
        /// </summary>
        public async Task CheckForUserLeaves()
        {
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

            // Users of the fixed excluded role, the same role that assignment skips, are neither
            // checked here nor available as supervisors. The supervisor is drawn from this same
            // list.
            var users = await context.Users
                    .Where(u => !u.IsDeleted && u.RoleId != Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A"))
                    .Include(u => u.Email)
                    .Include(u => u.Role)
                    .ToListAsync();

            var alluserIds = users.Select(u => u.Id).ToList();

            var approvalManagements = await context.ApprovalManagements
                .Where(x => !x.IsDeleted)
                .ToListAsync();

            var allUserAssignments = context.ClaimAssignments
                    .Where(x => x.AssignedUserId != null && alluserIds.Contains(x.AssignedUserId.Value))
                    .Include(x => x.Claim)
                    .ToList();

            foreach (var user in users)
            {
                if (!HasUserLoggedInWithin48Hours(user))
                {
                    // As in the performance job, a user whose role has no approval management
                    // entry is skipped, even when absent.
                    var userApprovalManagement = approvalManagements.Where(ap => ap.RoleId == user.RoleId && !ap.IsDeleted).FirstOrDefault();

                    if (userApprovalManagement != null)
                    {
                        var userSupervisor = users.FirstOrDefault(x => x.RoleId == userApprovalManagement.SupervisorRoleId);

                        // The supervisor's name falls back to a fixed string and the address to a
                        // fixed supervisor address. The claim list holds this user's claims only.
                        await _notificationPublisher.NotifyUserOnLeave(!string.IsNullOrEmpty(userSupervisor.FullName) ? userSupervisor.FullName : "Developer Test", !string.IsNullOrEmpty(userSupervisor.Email.Address) ? userSupervisor.Email.Address : "supervisor@company.example", CancellationToken.None, !string.IsNullOrEmpty(user.FullName) ? user.FullName : user.Username.UniqueName, user.Email.Address, allUserAssignments.Where(x => x.AssignedUserId == user.Id).Select(c => c.Claim.ClaimID).ToList());
                    }
                }
            }
        }

        /// <summary>
        /// The window is the last 48 hours, not the current day. Example: last access 47
        /// hours ago counts as logged in, and 49 hours ago does not. A user with no LastAccessAt
        /// always counts as not logged in.
        /// </summary>
        private static bool HasUserLoggedInWithin48Hours(User user)
        {
            if (user.LastAccessAt.HasValue)
            {
                return user.LastAccessAt.Value >= DateTime.UtcNow.AddHours(-48);
            }

            return false;
        }

        public ClaimAssignmentService(IServiceProvider services, IEmailNotificationPublisher notificationPublisher)
        {
            _services = services;
            _notificationPublisher = notificationPublisher;
        }

        /// <summary>
        /// Runs assignment for every tenant. Tenants and approval rows are loaded outside any try
        /// block, so a failure there propagates with no job row. AssignClaimsForTenants records the
        /// job's outcome itself.
        /// </summary>
        public async Task AssignClaims()
        {
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            var backgroundJob = new cyrelor.Domain.Entities.BackgroundJob.BackgroundJob
            {
                JobName = "RecurringClaimAssignment",
                ClaimAssignments = 0,
                ClaimIds = string.Empty,
                StartedAt = DateTime.UtcNow,
            };
                var tenantIds = await context.Tenants.Select(t => t.Id).ToListAsync();
                var approvalManagements = await context.ApprovalManagements.Where(x => !x.IsDeleted).ToListAsync();
                await AssignClaimsForTenants(context, tenantIds, approvalManagements, backgroundJob);
            // This line is printed whether or not AssignClaimsForTenants reported success.
            Console.WriteLine("Message: Job completed!");
        }

        /// <summary>
        /// Assigns only the given claims, for example those from expired follow-up watches, under
        /// the rules of the first claim's tenant.
        /// </summary>
        public async Task AssignClaimsToUsers(List<Claim> claims)
        {
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
            var backgroundJob = new cyrelor.Domain.Entities.BackgroundJob.BackgroundJob
            {
                JobName = "AssignClaimsToUsers",
                ClaimAssignments = 0,
                ClaimIds = string.Empty,
                StartedAt = DateTime.UtcNow,
            };

                // Claims from other tenants in the same list are matched against this tenant's
                // rules, and their new assignments are stamped with this tenant's id.
                var tenantId = claims.Select(c => c.TenantId).FirstOrDefault();
                var approvalManagements = await context.ApprovalManagements.Where(x => !x.IsDeleted).ToListAsync();
                // This uses this method's own context. New assignments set only ClaimId, so the
                // passed claim entities, which belong to the caller's context, are not attached
                // here.
                await AssignClaimsBasedOnClaimList(context, claims, tenantId, approvalManagements, backgroundJob);
            Console.WriteLine("Message: Job completed!");
        }

        /// <summary>
        /// For each tenant, this loads the eligible claims and users, the tenant's workload rules
        /// and the role capacities. It then assigns claims per app module group. Every assignment
        /// across all tenants is added to one context and saved in a single SaveChanges with the
        /// job record. On an exception, assignments already added are saved together with the
        /// failure record.
        /// </summary>
        private async Task<bool> AssignClaimsForTenants(DatabaseContext context, List<Guid> tenantIds, List<ApprovalManagement> approvalManagements, cyrelor.Domain.Entities.BackgroundJob.BackgroundJob backgroundJob)
        {
            try
            {
                // From 10:00 UTC onward, only users seen in the last 48 hours can receive claims.
                // Example: at 09:59 UTC a user absent for three days is still eligible, and at
                // 10:00 they are not.
                bool isPastNoon = DateTime.UtcNow.Hour >= 10;
                Guid excludedRoleId = Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A");
                foreach (var tenantId in tenantIds)
                {
                    // A claim is eligible if it is not deleted, has a positive insurance balance,
                    // has no undeleted pending assignment, and has no refunded assignment, deleted
                    // or not. The query orders by DateOfService, so older services claim capacity
                    // first.
                    var pendingClaims = await context.Claims
                        .OrderBy(c => c.DateOfService)
                        .Include(c => c.ClaimAssignments)
                        .Include(c => c.ClaimFollowUpAssignment)
                        .Include(c => c.Notes)
                        .Include(c => c.ServiceLines)
                        .Include(c => c.TransferredDepartment)
                        .Include(c => c.ResolutiveStep)
                        .Include(c => c.ClaimConfigurationReason)
                        .Include(c => c.ClaimConfigurationStatus)
                        .Where(c =>
                            !c.IsDeleted &&
                            c.InsuranceBalance > 0 &&
                            !c.ClaimAssignments.Any(x => x.Status.ToLower() == "pending" && !x.IsDeleted) &&
                            c.TenantId == tenantId
                            && !c.ClaimAssignments.Any(ca => ca.Status.ToLower() =="refunded")
                        )
                        .ToListAsync();


                    // A tenant with no eligible claims is skipped before any user or rule query.
                    if (!pendingClaims.Any()) continue;

                    // This user query is not filtered by tenant. It is rerun for every tenant that
                    // has claims.
                    var allUsers = await context.Users
                        .Include(u => u.UserPayerTypes)
                            .ThenInclude(pt => pt.PayerType)
                        .Where(u => u.Status == UserStatus.Active && !u.IsDeleted && u.RoleId != excludedRoleId)
                        .Include(u => u.Email)
                        .Include(u => u.Role)
                        .ToListAsync();

                    if (isPastNoon)
                    {
                        allUsers = allUsers.Where(u => HasUserLoggedInWithin48Hours(u)).ToList();
                    }

                    var workloadRules = await GetWorkLoadManagement(context, tenantId);

                    var roleCapacities = await context.Roles
                        .Where(r => workloadRules.Select(w => w.RoleId).Contains(r.Id) && !r.IsDeleted)
                        .ToDictionaryAsync(
                            r => r.Id,
                            r => r.PerDayClaimCapcacity  
                        );

                    // Each group needs a module id. A claim with a null AppModuleId makes
                    // Key.Value throw, which ends the whole run in the catch.
                    foreach (var claimGroup in pendingClaims.GroupBy(x => x.AppModuleId))
                    {
                        var claimList = claimGroup.ToList();

                        // Counts are per module and come from saved assignments. Unsaved
                        // assignments from other module groups in this run do not change them.
                        var userAssignedClaims = await CreateUserAssignedClaimsBasedonAppModule(context, claimGroup.Key.Value, allUsers);

                        var claimAssignments = AssignClaimsToUsers(claimList, allUsers, userAssignedClaims, workloadRules, roleCapacities, tenantId, context);

                        if (claimAssignments.Any())
                        {
                            await context.ClaimAssignments.AddRangeAsync(claimAssignments);
                        }

                        backgroundJob.ClaimAssignments += claimAssignments.Count;
                        // Ids within a group are comma-joined and appended directly, with no
                        // separator between groups or tenants.
                        backgroundJob.ClaimIds += string.Join(",", claimAssignments.Select(ca => ca.ClaimId.ToString()).ToList());
                    }
                }

                backgroundJob.IsSucceeded = true;
                backgroundJob.ErrorMessage = string.Empty;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);

                // Tenants are not saved one by one. Nothing is written until every tenant has been
                // processed.
                await context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                backgroundJob.IsSucceeded = false;
                backgroundJob.ErrorMessage = ex.Message;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
                return false;
            }
        }

        /// <summary>
        /// Follows the same steps as one tenant of AssignClaimsForTenants, but uses the claims
        /// exactly as given. There is no balance, pending or refunded filter and no DateOfService
        /// ordering. A null AppModuleId in the list throws at Key.Value.
        /// </summary>
        private async Task<bool> AssignClaimsBasedOnClaimList(DatabaseContext context, List<Claim> pendingClaims, Guid tenantId, List<ApprovalManagement> approvalManagements, cyrelor.Domain.Entities.BackgroundJob.BackgroundJob backgroundJob)
        {
            try
            {
                // The same 10:00 UTC cutoff applies as in the all-tenant path. The fixed role id
                // is excluded here too.
                bool isPastNoon = DateTime.UtcNow.Hour >= 10;
                Guid excludedRoleId = Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A");

                    var allUsers = await context.Users
                        .Include(u => u.UserPayerTypes)
                            .ThenInclude(pt => pt.PayerType)
                        .Where(u => u.Status == UserStatus.Active && !u.IsDeleted && u.RoleId != excludedRoleId)
                        .Include(u => u.Email)
                        .Include(u => u.Role)
                        .ToListAsync();

                    if (isPastNoon)
                    {
                        allUsers = allUsers.Where(u => HasUserLoggedInWithin48Hours(u)).ToList();
                    }

                    var workloadRules = await GetWorkLoadManagement(context, tenantId);

                    var roleCapacities = await context.Roles
                        .Where(r => workloadRules.Select(w => w.RoleId).Contains(r.Id) && !r.IsDeleted)
                        .ToDictionaryAsync(
                            r => r.Id,
                            r => r.PerDayClaimCapcacity
                        );

                    foreach (var claimGroup in pendingClaims.GroupBy(x => x.AppModuleId))
                    {
                        var claimList = claimGroup.ToList();

                        var userAssignedClaims = await CreateUserAssignedClaimsBasedonAppModule(context, claimGroup.Key.Value, allUsers);

                        var claimAssignments = AssignClaimsToUsers(claimList, allUsers, userAssignedClaims, workloadRules, roleCapacities, tenantId, context);

                        if (claimAssignments.Any())
                        {
                            await context.ClaimAssignments.AddRangeAsync(claimAssignments);
                        }

                        backgroundJob.ClaimAssignments += claimAssignments.Count;
                        backgroundJob.ClaimIds += string.Join(",", claimAssignments.Select(ca => ca.ClaimId.ToString()).ToList());
                    }

                backgroundJob.IsSucceeded = true;
                backgroundJob.ErrorMessage = string.Empty;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                backgroundJob.IsSucceeded = false;
                backgroundJob.ErrorMessage = ex.Message;
                backgroundJob.CompletedAt = DateTime.UtcNow;
                context.BackgroundJobs.Add(backgroundJob);
                await context.SaveChangesAsync();
                return true;
            }
        }

        /// <summary>
        /// Builds one entry per user with their role, payer types, the module's per-day capacity
        /// for that role, and the number of their pending assignments created today in this module.
        /// It runs one count query per user.
        /// </summary>
        private async Task<List<UserAssignedClaims>> CreateUserAssignedClaimsBasedonAppModule(DatabaseContext context, Guid appModuleId, List<User> users)
        {
            var userAssignedClaims = new List<UserAssignedClaims>();
            // ToListAsync returns an empty list rather than null, so entries are built even when
            // no capacity rows exist. Every PerDayCapacity then becomes 0, and no user can take a
            // claim in this module.
            var perDayCapacities = await context.PerDayCapacities.Where(x => x.AppModuleId == appModuleId && !x.IsDeleted && x.IsActive).ToListAsync();

            if (perDayCapacities != null)
            {

                foreach (var user in users)
                {
                    // Only assignments created on today's UTC date count. The status test is
                    // case-insensitive, and claims in PendingExternal status are left out of the
                    // count.
                    var claims = await context.ClaimAssignments
                        .Include(ca => ca.Claim)
                        .Where(ca => !ca.IsDeleted
                                     && ca.AssignedUserId == user.Id
                                     && ca.CreatedAt.Date == DateTime.UtcNow.Date
                                     && ca.AppModuleId == appModuleId
                                     && ca.Status != "Refunded"
                                     && ca.Claim.ClaimStatus != ClaimStatusEnum.PendingExternal
                                     && ca.Status.ToLower() == "pending"
                                    )
                        .Select(ca => new { ca.Claim.ClaimID, ca.CreatedAt })
                        .ToListAsync();

                    var claimsCount = claims.Count;

                    userAssignedClaims.Add(new UserAssignedClaims
                    {
                        Id = user.Id,
                        RoleId = user.RoleId ?? Guid.Empty,
                        PayerTypes = user.UserPayerTypes.Select(pt => new EmbeddedValueDto { Id = pt.PayerTypeId, Value = pt.PayerType?.FieldValue ?? string.Empty }).ToList(),
                        PerDayCapacity = perDayCapacities.Where(x => x.RoleId == user.RoleId).Select(x => x.Capacity).FirstOrDefault(),
                        AssignedClaimsCount = claimsCount
                    });
                }
            }

            return userAssignedClaims;
        }

        /// <summary>
        /// Walks the rules in the order given. For each claim of a rule's module not yet assigned
        /// in this call, it checks the rule. If the rule matches, it gives the claim to the
        /// least-loaded user of the matched role who serves the claim's payer type and is below
        /// capacity. When several rules match a claim, the first rule in the list decides the role.
        /// </summary>
        private List<ClaimAssignment> AssignClaimsToUsers(List<Claim> pendingClaims, List<User> users, List<UserAssignedClaims> userAssignedClaims, List<WorkLoadManagementDto> workloadRules, Dictionary<Guid, int?> roleCapacities, Guid tenantId, DatabaseContext context)
        {
            var claimAssignments = new List<ClaimAssignment>();

            foreach (var rule in workloadRules)
            {
                // roleUsers holds the same objects as userAssignedClaims. Count increments
                // therefore carry across claims and across later rules for the same role.
                var roleUsers = userAssignedClaims.Where(x => x.RoleId == rule.RoleId).ToList();

                foreach (var claim in pendingClaims)
                {
                    if (claim.AppModuleId != rule.AppModuleId) continue;
                    // This check keeps each claim to at most one new assignment per call.
                    if (claimAssignments.Any(ca => ca.ClaimId == claim.Id)) continue;


                    // Under these two fixed module ids, claims of the other division are skipped.
                    // The division test is case-insensitive here. A null PracticeDivision throws
                    // only when the rule's module is one of the two.
                    if (rule.AppModuleId == Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8") && claim.PracticeDivision.ToLower() == "d2")
                    {
                        continue;
                    }
                    else if (rule.AppModuleId == Guid.Parse("3665FD8E-59F3-4B56-B991-5510A86C69D9") && claim.PracticeDivision.ToLower() == "d1")
                    {
                        continue;
                    }

                    // Guid.Empty signals that some rule group failed for this claim.
                    var matchedRoleId = ApplyWorkloadManagementRules(claim, rule, context);
                    if (matchedRoleId == Guid.Empty) continue;

                    // The sort runs before the filter and is stable. Example: counts 2, 0, 1 with
                    // capacity 3 give the claim to the user at 0. The next claim sees counts 2, 1,
                    // 1, and list order breaks the tie. A claim with no PayerType matches any
                    // user. Payer names are compared trimmed and case-insensitive.
                    var assignableUser = roleUsers
                        .OrderBy(u => u.AssignedClaimsCount)
                        .Where(u =>
                            u.RoleId == matchedRoleId
                            &&
                            (
                                claim.PayerType == null
                                || u.PayerTypes.Any(p => p.Value.ToLower().Trim() == claim.PayerType.ToLower().Trim())
                            )
                            &&
                            u.AssignedClaimsCount < u.PerDayCapacity)
                        .FirstOrDefault();

                    if (assignableUser != null && assignableUser.Id != Guid.Empty)
                    {
                        // This finds the same object as assignableUser, so the increment updates
                        // the shared count used for later claims.
                        var assignedUserInList = roleUsers.First(u => u.Id == assignableUser.Id);
                        assignedUserInList.AssignedClaimsCount++;



                        claimAssignments.Add(new ClaimAssignment
                        {
                            AssignedUserId = assignableUser.Id,
                            ClaimId = claim.Id,
                            CreatedAt = DateTime.UtcNow,
                            AppModuleId = claim.AppModuleId.Value,
                            ImportedBy = claim.CreatedBy,
                            IsDeleted = false,
                            TenantId = tenantId,
                            PayerTypeId = claim.PayerTypeId ?? Guid.Empty
                        });
                    }
                }
            }

            return claimAssignments;
        }

        /// <summary>
        /// Projects the tenant's active, undeleted rules into DTOs. Because the Select projection
        /// reads the detail fields itself, the Include calls do not decide what is loaded. No
        /// ordering is applied, so rule precedence in assignment follows whatever order the
        /// database returns.
        /// </summary>
        private async Task<List<WorkLoadManagementDto>> GetWorkLoadManagement(DatabaseContext context, Guid tenantId)
        {
            return await context.WorkLoadManagementRules
                .Where(w => w.TenantId == tenantId && !w.IsDeleted && w.IsActive)
                .Include(w => w.WorkLoadManagementRuleDetails)
                    .ThenInclude(d => d.ClaimConfigurationRuleField)
                .Include(w => w.WorkLoadManagementRuleDetails)
                    .ThenInclude(d => d.ClaimConfigurationRuleFieldValue)
                .Select(w => new WorkLoadManagementDto
                {
                    CreatedAt = w.CreatedAt,
                    CreatedByID = w.CreatedByID,
                    Id = w.Id,
                    AppModuleId = w.AppModuleId,
                    RoleId = w.RoleId,
                    UpdatedAt = w.UpdatedAt,
                    UpdatedByID = w.UpdatedByID,
                    WorkLoadManagementRuleDetails = w.WorkLoadManagementRuleDetails.Select(d => new WorkLoadManagementRuleDetailsDto
                    {
                        ClaimConfigurationRuleField = new EmbeddedValueDto { Id = d.ClaimConfigurationRuleField.Id, Value = d.ClaimConfigurationRuleField.FieldName },
                        ClaimConfigurationRuleFieldValue = d.ClaimConfigurationRuleFieldValue == null ? null : new EmbeddedValueDto { Id = d.ClaimConfigurationRuleFieldValue.Id, Value = d.ClaimConfigurationRuleFieldValue.FieldValue },
                        Operation = d.Operation,
                        LogicalOperator = d.LogicalOperator,
                        MaxRangeValue = d.MaxRangeValue,
                        MinRangeValue = d.MinRangeValue,
                        OtherFieldValue = d.OtherFieldValue
                    }).ToList()
                })
                .ToListAsync();
        }

        /// <summary>
        /// Groups the rule's details by field name. Groups combine as AND, and details within a
        /// group as OR. It returns the rule's RoleId when every group matches and Guid.Empty
        /// otherwise. A rule with no details matches every claim. Example: details PayerType=A,
        /// PayerType=B and Balance&gt;100 pass when the payer type is A or B and the balance is
        /// above 100.
        /// </summary>
        private Guid ApplyWorkloadManagementRules(Claim claim, WorkLoadManagementDto rule, DatabaseContext context)
        {
            // Spaces are removed and the name lowercased, so "Practice Division" becomes
            // "practicedivision". That key is then looked up as a Claim property name through
            // ClaimPropertyMap.
            var ruleGroups = rule.WorkLoadManagementRuleDetails.GroupBy(d => d.ClaimConfigurationRuleField.Value.Replace(" ", "").ToLower());

            // These two queries run for every claim-rule pair. Each returns the fixed id if that
            // module row exists, or Guid.Empty if it does not.
            var primaryCareAppModuleId = context.AppModules.Where(m => m.Id == Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")).Select(m => m.Id).FirstOrDefault();
            var specialityCareAppModuleId = context.AppModules.Where(m => m.Id == Guid.Parse("3665FD8E-59F3-4B56-B991-5510A86C69D9")).Select(m => m.Id).FirstOrDefault();

            foreach (var group in ruleGroups)
            {
                var key = group.Key;
                bool groupMatched = false;

                foreach (var d in group)
                {
                    // For claims of the two fixed modules, the division test ignores the detail's
                    // own value and operator. Only exactly "D1" or "D2", case-sensitive, passes.
                    // Claims of other modules go through Evaluate like any other field.
                    if (key == "practicedivision")
                    {
                        var prop = ClaimPropertyMap.GetProperty(key);
                        if (prop == null) continue;

                        var value = prop.GetValue(claim);

                        if (claim.AppModuleId != Guid.Empty && claim.AppModuleId == primaryCareAppModuleId)
                        {
                            if (value != null && value.ToString() == "D1")
                            {
                                groupMatched = true;
                                break;
                            }
                            else
                            {
                                // Every detail in the group yields the same outcome, so the group
                                // fails for a claim of this module whose division is not "D1".
                                continue;
                            }
                        }

                        if (claim.AppModuleId != Guid.Empty && claim.AppModuleId == specialityCareAppModuleId)
                        {
                            if (value != null && value.ToString() == "D2")
                            {
                                groupMatched = true;
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        if (value != null && Evaluate(value, d.ClaimConfigurationRuleFieldValue, d.LogicalOperator, d.MinRangeValue, d.MaxRangeValue, d.OtherFieldValue))
                        {
                            groupMatched = true;
                            break;
                        }
                        continue;
                    }

                    // A field name with no matching Claim property is skipped. If every detail in
                    // a group is skipped, the group fails and the rule does not match.
                    var property = ClaimPropertyMap.GetProperty(key);
                    if (property == null) continue;

                    // A null property value fails the detail, since Evaluate is never reached.
                    var val = property.GetValue(claim);
                    if (val != null && Evaluate(val, d.ClaimConfigurationRuleFieldValue, d.LogicalOperator, d.MinRangeValue, d.MaxRangeValue, d.OtherFieldValue))
                    {
                        groupMatched = true;
                        break;
                    }
                }

                if (!groupMatched)
                {
                    return Guid.Empty;
                }
            }

            return rule.RoleId; // All groups passed
        }
        /// <summary>
        /// Compares the string form of the claim value with the rule value, using the operator name
        /// case-insensitively. An unknown or null operator returns false. The caller passes each
        /// detail's LogicalOperator as the operation argument.
        /// </summary>
        private static bool Evaluate(object fieldValue, EmbeddedValueDto ruleValue, string operation, string minRangeValue, string maxRangeValue, string otherFieldValue)
        {
            if (fieldValue == null) return false;

            var value = fieldValue.ToString();
            // A missing rule value becomes an empty string. Then "contains", "startswith" and
            // "endswith" are true for any value, and "!=" is true for any non-empty value.
            var ruleVal = ruleValue?.Value ?? string.Empty;

            switch (operation?.ToLowerInvariant())
            {
                case "equals":
                case "==":
                case "=":
                    // When a rule value exists, the claim value may also equal OtherFieldValue.
                    // Example: rule "Medicare", other "Medicaid", claim "medicaid" gives true.
                    return string.Equals(value, ruleVal, StringComparison.OrdinalIgnoreCase)
                           || (!string.IsNullOrEmpty(ruleVal) && string.Equals(value, otherFieldValue, StringComparison.OrdinalIgnoreCase));

                case "contains":
                    return value.Contains(ruleVal, StringComparison.OrdinalIgnoreCase);

                case "!=":
                case "notequals":
                    return !string.Equals(value, ruleVal, StringComparison.OrdinalIgnoreCase);

                case "startswith":
                    return value.StartsWith(ruleVal, StringComparison.OrdinalIgnoreCase);

                case "endswith":
                    return value.EndsWith(ruleVal, StringComparison.OrdinalIgnoreCase);

                case "between":
                    // Both bounds are inclusive: "150" with bounds "100" and "200" gives true.
                    // When the claim value parses, a null or non-numeric bound makes double.Parse
                    // throw. Parsing uses the current culture.
                    return double.TryParse(value, out double between) &&
                           between >= double.Parse(minRangeValue) &&
                           between <= double.Parse(maxRangeValue);

                case ">":
                case "<":
                case ">=":
                case "<=":
                    if (double.TryParse(value, out double left) &&
                        double.TryParse(ruleVal, out double right))
                    {
                        // The symbols have no letter case, so matching the raw operation string
                        // gives the same result as the lowercased outer switch.
                        switch (operation)
                        {
                            case ">": return left > right;
                            case "<": return left < right;
                            case ">=": return left >= right;
                            case "<=": return left <= right;
                        }
                    }
                    // If either side is not numeric, the comparison returns false instead of
                    // throwing.
                    return false;

                default:
                    return false;
            }
        }

        private static bool IsClaimOlderThanOneDay(DateTime createdDate)
        {
            // Example: a claim created exactly 24 hours ago passes both this check and
            // IsClaimFromLast24Hours. At 25 hours it passes only this one.
            return (DateTime.UtcNow - createdDate) >= TimeSpan.FromHours(24);
        }

        private static bool IsClaimFromLast24Hours(DateTime createdDate)
        {
            return (DateTime.UtcNow - createdDate) <= TimeSpan.FromHours(24);
        }

        /// <summary>
        /// Built once, when the type is first used, by reflecting over Claim's public properties.
        /// Lookups ignore case, so "payertype" finds PayerType.
        /// </summary>
        public static class ClaimPropertyMap
        {
            private static readonly Dictionary<string, PropertyInfo> PropertyCache = typeof(Claim)
                .GetProperties()
                .ToDictionary(p => p.Name.ToLowerInvariant(), p => p, StringComparer.OrdinalIgnoreCase);

            public static PropertyInfo? GetProperty(string fieldName)
            {
                // The name is lowercased before lookup. An unknown name returns null, which
                // callers treat as a skipped detail.
                return PropertyCache.TryGetValue(fieldName.ToLowerInvariant(), out var prop) ? prop : null;
            }
        }
    }
}
