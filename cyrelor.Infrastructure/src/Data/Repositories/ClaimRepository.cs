/*
 * Stores insurance AR claims for the current tenant through the Entity Framework context. A single
 * claim is added and written at once. A batch is first matched against stored claims loaded by
 * charge id. Matches are merged field by field and new claims that carry a rule are queued, and
 * one save writes both. After that the new claims are counted against the module's payer-type
 * configuration, the import is recorded and the claims are assigned to users, each step reading
 * the same InsuranceARRecords object that the earlier steps filled.
 */
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using OrderByEnums = cyrelor.Shared.Enums.OrderByEnums;
namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
        private readonly DatabaseContext _dbContext;
        private readonly ILogger<ClaimRepository> _logger;
        private readonly ITenantProvider _tenantProvider;
        private readonly IVisibilityLevelService _visibilityLevelService;
        /// <summary>
        /// Class members default to private in C#, so this field is private like the others despite
        /// the missing modifier.
        /// </summary>
        readonly ICurrentUserProvider _currentUserProvider;
        private bool disposedValue;
        /// <summary>
        /// Keeps the context, logger, tenant, visibility and current-user services in readonly
        /// fields; every method of the class shares the one context, so its change tracker carries
        /// state between calls.
        /// </summary>
        public ClaimRepository(
            DatabaseContext context,
            IWorkloadRepository workloadRepository,
            ILogger<ClaimRepository> logger,
            ITenantProvider tenantProvider,
            IVisibilityLevelService _visibilityLevelService,
            ICurrentUserProvider _currentUserProvider)
        {
            _dbContext = context;
            _logger = logger;
            _tenantProvider = tenantProvider;
            this._visibilityLevelService = _visibilityLevelService;
            this._currentUserProvider = _currentUserProvider;
        }

        /// <summary>
        /// Writes synchronously with SaveChanges and returns an already completed task, so a
        /// database error is thrown from the call itself rather than stored in the returned task.
        /// </summary>
        public Task AddClaimAsync(Claim claim)
        {
            _dbContext.Claims.Add(claim);
            _dbContext.SaveChanges();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Imports one batch of insurance AR claims. Stored claims that match are overwritten in
        /// place, and new claims are inserted only when they carry a rule. Everything goes to the
        /// database in a single save, then the import is recorded and the claims are assigned.
        /// A failed save is logged and rethrown; other errors are logged and never rethrown.
        /// </summary>
        public async Task AddRangeAsync(
      InsuranceARRecords insARRecord,
      Guid appModuleId,
      ICollection<Guid> payerTypeIdList,
      string fileName = "",
      string uploadedFileName = ""
  )
        {

            // Gathers the ClaimType of each stored claim that an incoming claim matched.
            var payerNames = new List<string>();
            // Holds the exception from a failed save so that the filter on the outer catch can
            // recognise that same object and let it reach the caller.
            Exception? saveFailure = null;
            try
            {
                // Incoming claims with no stored match and a non-empty RuleID go here; stored
                // claims that were overwritten go into the update list below.
                List<Claim> _allNewClaims = new List<Claim>();
                List<Claim> _allUpdateClaims = new List<Claim>();
                // Both stay null and are passed as they are to the rule query.
                Guid? practiceDivisionId = null;
                Guid? locationId = null;

                await GetPagedClaimConfigurationRules(
                    null,
                    OrderByEnums.SegregationRulesOrderBy.NoSort,
                    true,
                    locationId,
                    appModuleId,
                    practiceDivisionId
                );

                await _dbContext.PayerTypes.FilterByTenant(_tenantProvider).ToListAsync();
                await _dbContext.PracticeDivisions.FilterByTenant(_tenantProvider).ToListAsync();

                // Every charge id of the batch, so the stored candidates can be loaded in one
                // query instead of one query per claim.
                List<string> chargIdList = insARRecord.Claims.Select(clm => clm.ChargeID).ToList();

                // Service lines are included because the line matching below runs in memory on
                // these claims, and FilterByTenant keeps claims of other tenants out of the
                // candidate set.
                List<Claim> allClaims = await _dbContext.Claims
                    .Include(clm => clm.ServiceLines)
                    .Where(clm => chargIdList.Contains(clm.ChargeID))
                    .FilterByTenant(_tenantProvider)
                    .ToListAsync();

              CreateExecutionStrategy();

                // Each incoming claim is either merged into a stored claim, queued as new, or
                // dropped.
                foreach (Claim claim in insARRecord.Claims)
                {
                    // A failure inside this block skips only the current claim; the loop moves on
                    // to the next one.
                    try
                    {
                        // The preload matched only on ChargeID, so the four names narrow the
                        // match, compared trimmed and lower-cased; for example " Acme Clinic"
                        // matches "acme clinic". A null in any of these fields throws here and
                        // lands in the per-claim catch, and when several stored claims qualify the
                        // first one wins.
                        Claim _existingClaim = allClaims.Where(clm =>
                                clm.PracticeName.Trim().ToLower() == claim.PracticeName.Trim().ToLower() &&
                                clm.ResponsiblePayer.Trim().ToLower() == claim.ResponsiblePayer.Trim().ToLower() &&
                                clm.RenderingProvider.Trim().ToLower() == claim.RenderingProvider.Trim().ToLower() &&
                                clm.PatientName.Trim().ToLower() == claim.PatientName.Trim().ToLower() &&
                                clm.ChargeID == claim.ChargeID
                            ).FirstOrDefault();

                        if (_existingClaim != null)
                        {
                            // Every assignment below overwrites the stored value with the incoming
                            // one, including the creation fields; properties not assigned keep
                            // their stored values.
                            _existingClaim.AccountType = claim.AccountType;
                            _existingClaim.ClaimType = claim.ClaimType;
                            _existingClaim.AgingBucket = claim.AgingBucket;
                            _existingClaim.Appeal = claim.Appeal;
                            _existingClaim.ARAgeByCreatedDate = claim.ARAgeByCreatedDate;
                            _existingClaim.ARAgeByServiceDate = claim.ARAgeByServiceDate;
                            _existingClaim.ARType = claim.ARType;
                            _existingClaim.AssignedMember = claim.AssignedMember;
                            _existingClaim.BillingProvider = claim.BillingProvider;
                            _existingClaim.ChargeID = claim.ChargeID;
                            _existingClaim.ChartNumber = claim.ChartNumber;
                            // ClaimID and PrimaryClaimID (further down) both come from the
                            // incoming PrimaryClaimID, converted with the shared ToInt and ToLong
                            // extensions.
                            _existingClaim.ClaimID = claim.PrimaryClaimID.ToInt();
                            _existingClaim.POS = claim.POS;
                            _existingClaim.PayerTypeId = claim.PayerTypeId;
                            _existingClaim.PayerType = claim.PayerType;
                            _existingClaim.PatientResponsibility = claim.PatientResponsibility.ToDecimal();
                            _existingClaim.PatientPreferredPhoneNumber = claim.PatientPreferredPhoneNumber;
                            _existingClaim.CreatedAt = claim.CreatedAt;
                            _existingClaim.CreatedBy = claim.CreatedBy;
                            _existingClaim.CreatedDate = claim.CreatedDate.ToDateTime();
                            _existingClaim.DateOfService = claim.DateOfService;
                            _existingClaim.DiagnosisCode1 = claim.DiagnosisCode1;
                            _existingClaim.DiagnosisCode2 = claim.DiagnosisCode2;
                            _existingClaim.DiagnosisCode3 = claim.DiagnosisCode3;
                            _existingClaim.DiagnosisCode4 = claim.DiagnosisCode4;
                            _existingClaim.GuarantorName = claim.GuarantorName;
                            _existingClaim.LocationName = claim.LocationName;
                            _existingClaim.Modifier1 = claim.Modifier1;
                            _existingClaim.Modifier2 = claim.Modifier2;
                            _existingClaim.Modifier3 = claim.Modifier3;
                            _existingClaim.Modifier4 = claim.Modifier4;
                            _existingClaim.NetworkId = claim.NetworkId;
                            _existingClaim.PatientDateOfBirth = claim.PatientDateOfBirth.ToDateTime();
                            _existingClaim.PatientEmail = claim.PatientEmail;
                            _existingClaim.PatientGender = claim.PatientGender;
                            _existingClaim.PatientName = claim.PatientName;
                            _existingClaim.PracticeDivision = claim.PracticeDivision;
                            _existingClaim.PracticeName = claim.PracticeName;
                            _existingClaim.PrimaryClaimID = claim.PrimaryClaimID.ToLong();
                            _existingClaim.PrimaryInsuranceID = claim.PrimaryInsuranceID;
                            _existingClaim.PrimaryLatestClaimNote = claim.PrimaryLatestClaimNote;
                            _existingClaim.PrimaryLatestClaimNoteDate = claim.PrimaryLatestClaimNoteDate.ToDateTime();
                            _existingClaim.PrimaryLatestClaimNoteUser = claim.PrimaryLatestClaimNoteUser;
                            _existingClaim.PrimaryPayerClass = claim.PrimaryPayerClass;
                            _existingClaim.PrimaryPayerGroupName = claim.PrimaryPayerGroupName;
                            _existingClaim.PrimaryPayerGroupNumber = claim.PrimaryPayerGroupNumber;
                            _existingClaim.PrimaryPayerName = claim.PrimaryPayerName;
                            _existingClaim.PrimaryPayerPhoneNumber = claim.PrimaryPayerPhoneNumber;
                            _existingClaim.PrimaryPayerType = claim.PrimaryPayerType;
                            _existingClaim.PrimarySubscriberName = claim.PrimarySubscriberName;
                            _existingClaim.ProcedureCode = claim.ProcedureCode;
                            _existingClaim.ReferralSource = claim.ReferralSource;
                            _existingClaim.ReferringProvider = claim.ReferringProvider;
                            _existingClaim.RenderingProvider = claim.RenderingProvider;
                            _existingClaim.ResponsiblePayer = claim.ResponsiblePayer;
                            _existingClaim.ResponsiblePayerPhoneNumber = claim.ResponsiblePayerPhoneNumber;
                            _existingClaim.RuleID = claim.RuleID;
                            _existingClaim.SalesRep = claim.SalesRep;
                            _existingClaim.SecondaryAccountStatus = claim.SecondaryAccountStatus;
                            _existingClaim.SecondaryBilled = claim.SecondaryBilled;
                            _existingClaim.SecondaryClaimID = claim.SecondaryClaimID.ToLong();
                            _existingClaim.SecondaryInsuranceID = claim.SecondaryInsuranceID;
                            _existingClaim.SecondaryLatestClaimNote = claim.SecondaryLatestClaimNote;
                            _existingClaim.SecondaryLatestClaimNoteDate = claim.SecondaryLatestClaimNoteDate.ToDateTime();
                            _existingClaim.SecondaryLatestClaimNoteUser = claim.SecondaryLatestClaimNoteUser;
                            _existingClaim.SecondaryPayerClass = claim.SecondaryPayerClass;
                            _existingClaim.SecondaryPayerGroupName = claim.SecondaryPayerGroupName;
                            _existingClaim.SecondaryPayerGroupNumber = claim.SecondaryPayerGroupNumber;
                            _existingClaim.SecondaryPayerName = claim.SecondaryPayerName;
                            _existingClaim.SecondaryPayerPhoneNumber = claim.SecondaryPayerPhoneNumber;
                            _existingClaim.SecondaryPayerType = claim.SecondaryPayerType;
                            _existingClaim.SecondarySubscriberName = claim.SecondarySubscriberName;
                            _existingClaim.ServiceType = claim.ServiceType;
                            _existingClaim.ServicingProvider = claim.ServicingProvider;
                            // The tenant is taken from the current context rather than from the
                            // incoming claim.
                            _existingClaim.TenantId = _tenantProvider.GetCurrentTenantId();
                            _existingClaim.Units = claim.Units.ToInt();
                            _existingClaim.WriteOff = claim.WriteOff;
                            _existingClaim.ChargeAmount = claim.ChargeAmount;
                            _existingClaim.InsuranceBalance = claim.InsuranceBalance;
                            _existingClaim.InsurancePayment = claim.InsurancePayment;
                            _existingClaim.PatientBalance = claim.PatientBalance;
                            _existingClaim.PatientPayment = claim.PatientPayment;
                            _existingClaim.TotalBalance = claim.TotalBalance;
                            _existingClaim.TotalPayment = claim.TotalPayment;
                            _existingClaim.MER = claim.MER;
                            _existingClaim.Adjustment = claim.Adjustment;
                            _existingClaim.OverPayment = claim.OverPayment;
                            // With a null or empty incoming line collection the stored lines are
                            // left exactly as they are.
                            if (claim.ServiceLines != null && claim.ServiceLines.Any())
                            {
                                foreach (var serviceLine in claim.ServiceLines)
                                {
                                    // Lines match on ChargeId and the PrimaryClaimId value;
                                    // calling Value on a line whose PrimaryClaimId is null throws
                                    // InvalidOperationException, which ends this claim in the
                                    // per-claim catch.
                                    var _existingLine = _existingClaim.ServiceLines
                                    .FirstOrDefault(p => p.ChargeId == serviceLine.ChargeId
                                    && p.PrimaryClaimId.Value == serviceLine.PrimaryClaimId.Value
                                    );

                                    // Incoming lines with no stored match are not added, and
                                    // stored lines absent from the file are not removed.
                                    if (_existingLine != null)
                                    {
                                        _existingLine.CreatedDate = serviceLine.CreatedDate;
                                        _existingLine.DateOfService = serviceLine.DateOfService;
                                        _existingLine.POS = serviceLine.POS;
                                        _existingLine.CPT = serviceLine.CPT;
                                        _existingLine.Units = serviceLine.Units;
                                        _existingLine.MOD1 = serviceLine.MOD1;
                                        _existingLine.MOD2 = serviceLine.MOD2;
                                        _existingLine.MOD3 = serviceLine.MOD3;
                                        _existingLine.MOD4 = serviceLine.MOD4;
                                        _existingLine.ChargeAmount = serviceLine.ChargeAmount;
                                        _existingLine.MER = serviceLine.MER;
                                        _existingLine.InsurancePayment = serviceLine.InsurancePayment;
                                        _existingLine.PatientPayment = serviceLine.PatientPayment;
                                        _existingLine.TotalPayment = serviceLine.TotalPayment;
                                        _existingLine.PatientBalance = serviceLine.PatientBalance;
                                        _existingLine.InsuranceBalance = serviceLine.InsuranceBalance;
                                        _existingLine.TotalBalance = serviceLine.TotalBalance;
                                        _existingLine.ChargeId = serviceLine.ChargeId;
                                    }
                                }
                            }

                            // A matched claim is queued for update no matter whether a payer type
                            // list was passed.
                            payerNames.Add(_existingClaim.ClaimType);
                            _allUpdateClaims.Add(_existingClaim);
                        }
                        else
                        {
                            // An unmatched claim with an empty RuleID is dropped here: it is
                            // neither inserted nor listed later in ImportedClaims.
                            if (claim.RuleID != Guid.Empty)
                            {
                                _allNewClaims.Add(claim);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the messages are logged, with the inner exception's message used
                        // when there is one, so the stack trace is not written.
                        _logger.LogError("ClaimRepository > AddRangeAsync Foreach loop.");
                        _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                    }
                }

                // Set whenever anything was queued for the save, whether inserts or updates.
                bool isAssociatedWithPayerType = false;

                // Only attempt to save if there are records to insert or update.
                if (payerTypeIdList != null && payerTypeIdList.Any() && _allNewClaims.Count > 0)
                {
                    // New claims are tracked for insert only when the payer type list is
                    // non-empty; otherwise they stay in memory and are never written.
                    await _dbContext.Claims.AddRangeAsync(_allNewClaims);
                    isAssociatedWithPayerType = true;
                }

                // Updates are queued even when no payer type list was given, so a batch of matches
                // alone still reaches the save.
                if (_allUpdateClaims.Count > 0)
                {
                    // UpdateRange marks each claim Modified, so the save writes all of its
                    // properties, not only the ones that changed.
                    _dbContext.Claims.UpdateRange(_allUpdateClaims);
                    isAssociatedWithPayerType = true;
                }

                try
                {
                    // When nothing was queued, no save happens and UpdateMessage keeps whatever
                    // value it already had.
                    if (isAssociatedWithPayerType)
                    {
                       
                            // Inserts and updates share one SaveChanges. If it fails, nothing from
                            // this batch is written, the failure is logged and passed on to the
                            // caller, and the import is neither recorded nor assigned.
                            await _dbContext.SaveChangesAsync();
                            // With three updated claims the message reads "Financial information
                            // has been applied to 3 previously recorded claims."; with none it is
                            // set to an empty string.
                            insARRecord.UpdateMessage = _allUpdateClaims.Count > 0 ? $"Financial information has been applied to {_allUpdateClaims.Count} previously recorded claims." : string.Empty;
                                          }
                }
                catch (Exception fuex)
                {
                    var changes = _dbContext.ChangeTracker.Entries()
               .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified || e.State == EntityState.Deleted)
               .Select(e => new
               {
                   Entity = e.Entity.GetType().Name,
                   State = e.State.ToString(),
                   OriginalValues = e.State == EntityState.Modified
                       ? e.OriginalValues.Properties.ToDictionary(p => p.Name, p => e.OriginalValues[p.Name])
                       : null,
                   CurrentValues = e.CurrentValues.Properties.ToDictionary(p => p.Name, p => e.CurrentValues[p.Name])
               }).ToList();

                    // Failure details go to the context's own DbContext logger, resolved from its
                    // internal service provider, not to this repository's logger.
                    var logger = _dbContext.GetService<ILogger<DbContext>>();

                    // عرض التغييرات
                    _dbContext.ChangeTracker.DetectChanges();
                    // Every tracked entry is logged with its state, unchanged ones included; for a
                    // modified entry each changed property is written as "Name: original →
                    // current".
                    foreach (var entry in _dbContext.ChangeTracker.Entries())
                    {
                        logger.LogError($"Entity: {entry.Entity.GetType().Name} State: {entry.State}");
                        if (entry.State == EntityState.Modified)
                        {
                            foreach (var prop in entry.Properties)
                            {
                                if (prop.IsModified)
                                {
                                    logger.LogError($"  {prop.Metadata.Name}: {prop.OriginalValue} → {prop.CurrentValue}");
                                }
                            }
                        }
                    }

                    // The inner exception's message is logged when there is one, otherwise the
                    // exception's own message.
                    logger.LogError(fuex.InnerException?.Message ?? fuex.Message);
                    // The bare throw rethrows the same exception object with its stack intact,
                    // which is what lets the outer filter recognise it.
                    saveFailure = fuex;
                    throw;
                }


                // Reached only when the save succeeded or was skipped. The counts and the recorded
                // import follow the parsed claims, not what was stored.
                insARRecord.ImportedClaims = _allNewClaims;
                // Looks up the configured fields named "payer type" for this module; the counting
                // below runs only when at least one is found, and otherwise UnIdentifiedClaims is
                // left as it was.
                List<ClaimConfigurationRuleField> claimConfigurationRuleFields = await GetClaimConfigurationFieldDetail(
                            fieldName: "payer type",
                            appModuleid: appModuleId);

                if (claimConfigurationRuleFields.Any())
                {
                    // Both flags come from the same module lookup, so at most one of them is true,
                    // depending on whether the module is Clinical AR or Insurance AR.
                    bool isArForClinicalAdmin = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.Clinical_AR;
                    bool isArForInsurance = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.Insurance_AR;
                    // Counts are taken from the new claims only; updated claims never reach
                    // SetImportedClaimsCount.
                    foreach (Claim claim in _allNewClaims)
                    {
                        SetImportedClaimsCount(insARRecord, claim, claimConfigurationRuleFields, isArForClinicalAdmin, isArForInsurance);
                    }

                    //to identify claims without rule i.e unindentified claims set insARRecord.UnIdentifiedClaims property
                    insARRecord.UnIdentifiedClaims = insARRecord.ImportedClaims.Where(p => p.RuleID == Guid.Empty || p.PayerTypeId == Guid.Empty).ToList();
                }



                // This repeats the insert condition, so the import is recorded and assigned only
                // for batches whose new claims were eligible to be written.
                if (payerTypeIdList.Any())
                {
                    // The import record is written before the claims are assigned, so a failure
                    // while recording also skips assignment.
                    await SaveImportedClaims(insARRecord, fileName, uploadedFileName, appModuleId);
                    // Assigns only the new claims saved above; claims of the file that were skipped
                    // or matched a stored claim are not in ImportedClaims.
                    await AssignClaimsToUsersAsync(insARRecord.ImportedClaims, appModuleId);
                }
            }
            catch (Exception ex) when (ex != saveFailure)
            {
                // Logs and swallows any failure but the failed save, including a failure of the
                // import record or of assignment.
                _logger.LogError("ClaimRepository > AddRangeAsync");
                // Only the message is logged, with the inner exception's message used when there
                // is one; the caller sees a normal completion.
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }

}
