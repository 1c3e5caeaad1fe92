/*
 * Implements the create, read, update and reporting side of the claim application service, mostly
 * by delegating to the claim repository. Creation rejects a duplicate VisitID, FullMRN and
 * InsuranceCode triple, resolves free-text lookup values into foreign-key IDs through the database
 * context, applies a gender-based payment rule, saves, and reads the claim back as a DTO. Updates
 * apply only the fields that were supplied, recheck the triple when any part of it changes, and
 * recompute TotalPayment. Reporting builds per-insurance-company totals and recomputes aging
 * buckets over all claims in pages of 1000, writing back only the claims whose bucket changed.
 */
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using cyrelor.Application.DTOs;
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities;
using cyrelor.Infrastructure.Repositories;
using cyrelor.Shared.Abstractions;
using System.IO.Compression;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Handles persistence and DTO projection; every method here goes through it, and
        /// CreateClaimAsync also reads lookup tables through the context.
        /// </summary>
        private readonly IClaimRepository _claimRepository;
        private readonly ILookupService _lookupService;
        private readonly IMapper _mapper;
        private readonly ILogger<ClaimService> _logger;
        /// <summary>
        /// Used directly only for lookup-table reads in CreateClaimAsync, each with AsNoTracking so
        /// those rows are not attached to the context.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Optional and left null when no configuration is supplied, so any use of it must allow
        /// for null.
        /// </summary>
        private readonly IConfiguration? _configuration;
        /// <summary>
        /// Stores each dependency as given, with no null checks; only the configuration may be
        /// omitted.
        /// </summary>
        public ClaimService(
            IClaimRepository claimRepository,
            ILookupService lookupService,
            IMapper mapper,
            ILogger<ClaimService> logger,
            ApplicationDbContext context,
            IConfiguration? configuration = null)
        {
            _claimRepository = claimRepository;
            _lookupService = lookupService;
            _mapper = mapper;
            _logger = logger;
            _context = context;
            _configuration = configuration;
        }

        #region CRUD Operations

        /// <summary>
        /// Returns null when the repository finds no claim for the id, so callers handle a null
        /// result rather than an exception.
        /// </summary>
        public async Task<ClaimDto?> GetClaimByIdAsync(int id)
        {
            return await _claimRepository.GetClaimDetailsAsync(id);
        }

        /// <summary>
        /// Get all distinct upload batch IDs
        /// </summary>
        public async Task<List<int>> GetAllUploadBatchIdsAsync()
        {
            return await _claimRepository.GetAllUploadBatchIdsAsync();
        }

        /// <summary>
        /// Order matters here: the duplicate check runs first, then gender classification, then
        /// entity construction, then lookup resolution, and the Jordanian adjustments come last so
        /// they override both the DTO values and the starting balance.
        /// </summary>
        public async Task<ClaimDto> CreateClaimAsync(CreateClaimDto dto, int userId)
        {
            // Check for duplicate VisitID + FullMRN + InsuranceCode combination
            bool isDuplicate = await _claimRepository.IsDuplicateVisitAsync(
                dto.VisitID ?? 0,
                dto.FullMRN,
                dto.InsuranceCode
            );

            // Throws before any lookup or insert, so a duplicate costs one query and writes
            // nothing.
            if (isDuplicate)
            {
                throw new InvalidOperationException(
                    $"A claim with VisitID '{dto.VisitID}', FullMRN '{dto.FullMRN}', and InsuranceCode '{dto.InsuranceCode}' already exists."
                );
            }

            // Calculate total payment
            decimal totalPayment = dto.Payment;

            // Check if patient is Jordanian or non-Jordanian
            bool isJordanianPatient = false;
            // The gender text may match either Name or Code; the Jordanian rule applies only when
            // the matched row's Code equals the enum member's name from ToString. A null or empty
            // gender skips the query and leaves the flag false.
            if (!string.IsNullOrEmpty(dto.Gender))
            {
                var genderEntity = await _context.Genders
                    .AsNoTracking()
                    .FirstOrDefaultAsync(g => g.Name == dto.Gender || g.Code == dto.Gender);

                if (genderEntity != null && genderEntity.Code == GenderCode.Jordanian.ToString())
                {
                    isJordanianPatient = true;
                }
            }

            // VisitID falls back to 0 when absent, the same value the duplicate check used;
            // InsuranceBalance starts at 2.00m and CreatedAt uses local server time.
            var claim = new Domain.Entities.ClaimAggregate.Claim
            {
                FullMRN = dto.FullMRN,
                PatientName = dto.PatientName,
                VisitID = dto.VisitID ?? 0,
                NationalID = dto.NationalID,
                BirthDate = dto.BirthDate,
                DateOfService = dto.DateOfService,
                CardID = dto.CardID,
                ReferenceCode = dto.ReferenceCode,
                InsuranceCode = dto.InsuranceCode,
                InsuranceCompany = dto.InsuranceCompany,
                Payment = dto.Payment,
                ChargeAmount = dto.ChargeAmount,
                AmountOfCoverage = dto.AmountOfCoverage,
                TotalPayment = totalPayment,
                InsuranceBalance = 2.00m,
                CreatedBy = userId,
                CreatedAt = DateTime.Now
            };

            // Set lookup IDs
            if (!string.IsNullOrEmpty(dto.Gender))
            {
                // Each optional lookup matches the text against Name or Code; an unmatched value
                // leaves the ID null without an error, and an empty value leaves the ID unset.
                var genderEntity = await _context.Genders
                    .AsNoTracking()
                    .FirstOrDefaultAsync(g => g.Name == dto.Gender || g.Code == dto.Gender);
                claim.GenderID = genderEntity?.ID;
            }
            if (!string.IsNullOrEmpty(dto.PatientFinType))
            {
                var finTypeEntity = await _context.PatientFinTypes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(pf => pf.Name == dto.PatientFinType || pf.Code == dto.PatientFinType);
                claim.PatientFinTypeID = finTypeEntity?.ID;
            }
            if (!string.IsNullOrEmpty(dto.Nationality))
            {
                var nationalityEntity = await _context.Nationalities
                    .AsNoTracking()
                    .FirstOrDefaultAsync(n => n.Name == dto.Nationality || n.Code == dto.Nationality);
                claim.NationalityID = nationalityEntity?.ID;
            }
            if (!string.IsNullOrEmpty(dto.District))
            {
                var districtEntity = await _context.Districts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Name == dto.District || d.Code == dto.District);
                claim.DistrictID = districtEntity?.ID;
            }
            if (!string.IsNullOrEmpty(dto.MainInsurancePolicy))
            {
                var insurancePolicyEntity = await _context.MainInsurancePolicies
                    .AsNoTracking()
                    .FirstOrDefaultAsync(mip => mip.Name == dto.MainInsurancePolicy || mip.Code == dto.MainInsurancePolicy);
                claim.MainInsurancePolicyID = insurancePolicyEntity?.ID;
            }
            if (!string.IsNullOrEmpty(dto.MainPayerInsuranceCompany))
            {
                var mainPayerEntity = await _context.MainPayerInsuranceCompanies
                    .AsNoTracking()
                    .FirstOrDefaultAsync(mpic => mpic.Name == dto.MainPayerInsuranceCompany || mpic.Code == dto.MainPayerInsuranceCompany);
                claim.MainPayerInsuranceCompanyID = mainPayerEntity?.ID;
            }
            if (!string.IsNullOrEmpty(dto.TpaCompany))
            {
                var tpaEntity = await _context.TpaCompanies
                    .AsNoTracking()
                    .FirstOrDefaultAsync(tc => tc.Name == dto.TpaCompany || tc.Code == dto.TpaCompany);
                claim.TpaCompanyID = tpaEntity?.ID;
            }

            // Set total payment
            claim.TotalPayment = totalPayment;

            // Setting claim properties for Jordanian patients
            if (isJordanianPatient)
            {
                // Jordanian patients get ChargeAmount overwritten by Payment and the starting
                // balance zeroed; e.g. Payment 150 and ChargeAmount 200 from the DTO end as 150
                // and 150 with balance 0.
                claim.ChargeAmount = claim.Payment;
                claim.InsuranceBalance = 0;
            }

            // AddAsync returns the saved entity with its generated ID, which is used to reload the
            // claim as a detail DTO; a null reload becomes a generic Exception.
            var createdClaim = await _claimRepository.AddAsync(claim);
            return await _claimRepository.GetClaimDetailsAsync(createdClaim.ID) ?? throw new Exception("Failed to retrieve created claim");
        }


        /// <summary>
        /// Works as a partial update: null, or for strings empty, DTO values keep the stored value;
        /// the duplicate check sees the merged key before any field is assigned, and the claim is
        /// saved and reloaded at the end.
        /// </summary>
        public async Task<ClaimDto> UpdateClaimAsync(int id, UpdateClaimDto dto, int userId)
        {
            // Loads the entity itself, not the DTO, so its properties can be changed in place and
            // handed to UpdateAsync.
            var claim = await _claimRepository.GetByIdAsync(id);
            if (claim == null)
                throw new KeyNotFoundException("Claim not found");

            // Check if FullMRN, InsuranceCode, or VisitID changed and if the combination already exists for another claim
            bool visitIdChanged = dto.VisitID.HasValue && claim.VisitID != dto.VisitID.Value;
            // An empty string counts as not supplied, the same as null, so these text fields can
            // never be cleared to an empty value through this method.
            bool fullMRNChanged = !string.IsNullOrEmpty(dto.FullMRN) && claim.FullMRN != dto.FullMRN;
            bool insuranceCodeChanged = !string.IsNullOrEmpty(dto.InsuranceCode) && claim.InsuranceCode != dto.InsuranceCode;
            // The duplicate query runs only when some part of the key actually changes; an update
            // that touches other fields skips it.
            if (visitIdChanged || fullMRNChanged || insuranceCodeChanged)
            {
                // Check if the new combination already exists for another claim
                int searchVisitId = dto.VisitID ?? claim.VisitID;
                // Builds the key the claim will have after the update by laying supplied values
                // over stored ones; e.g. stored (5, "A1", "X") with a new InsuranceCode "Y" is
                // checked as (5, "A1", "Y").
                string searchFullMRN = string.IsNullOrEmpty(dto.FullMRN) ? claim.FullMRN : dto.FullMRN;
                string searchInsuranceCode = string.IsNullOrEmpty(dto.InsuranceCode) ? claim.InsuranceCode : dto.InsuranceCode;

                // The claim's own id is passed along with the merged key.
                bool isDuplicate = await _claimRepository.IsDuplicateVisitAsync(searchVisitId,searchFullMRN,searchInsuranceCode,id);

                if (isDuplicate)
                {
                    // Nothing has been assigned to the entity yet at this point, so throwing
                    // leaves the stored claim as it was.
                    throw new InvalidOperationException($"A claim with VisitID '{searchVisitId}', FullMRN '{searchFullMRN}', and InsuranceCode '{searchInsuranceCode}' already exists.");
                }
            }

            // Only update fields that are provided (not null)
            if (!string.IsNullOrEmpty(dto.FullMRN))
                claim.FullMRN = dto.FullMRN;
            if (!string.IsNullOrEmpty(dto.PatientName))
                claim.PatientName = dto.PatientName;
            if (dto.VisitID.HasValue)
                claim.VisitID = dto.VisitID.Value;
            if (!string.IsNullOrEmpty(dto.NationalID))
                claim.NationalID = dto.NationalID;
            if (dto.BirthDate.HasValue)
                claim.BirthDate = dto.BirthDate.Value;
            if (dto.DateOfService.HasValue)
                claim.DateOfService = dto.DateOfService.Value;
            if (!string.IsNullOrEmpty(dto.CardID))
                claim.CardID = dto.CardID;
            if (!string.IsNullOrEmpty(dto.ReferenceCode))
                claim.ReferenceCode = dto.ReferenceCode;
            if (!string.IsNullOrEmpty(dto.InsuranceCode))
                claim.InsuranceCode = dto.InsuranceCode;
            if (!string.IsNullOrEmpty(dto.InsuranceCompany))
                claim.InsuranceCompany = dto.InsuranceCompany;
            // Numeric fields test HasValue, so an explicit 0 is applied, unlike the text fields,
            // where an empty string is ignored.
            if (dto.Payment.HasValue)
                claim.Payment = dto.Payment.Value;
            if (dto.ChargeAmount.HasValue)
                claim.ChargeAmount = dto.ChargeAmount.Value;
            // All amounts must be merged before the TotalPayment recalculation below, which
            // multiplies the merged values: coverage 0.8 and Payment 250 give 200, and a null
            // coverage gives 0. Creation instead copies Payment into TotalPayment.
            if (dto.AmountOfCoverage.HasValue)
                claim.AmountOfCoverage = dto.AmountOfCoverage.Value;

            // Recalculate TotalPayment (AmountOfCoverage * Payment)
            claim.TotalPayment = (claim.AmountOfCoverage ?? 0) * claim.Payment;

            // Only update lookup fields if the IDs are provided (not null and greater than 0)
            if (dto.GenderID.HasValue && dto.GenderID.Value > 0)
            {
                // Lookup IDs are taken as given, with no existence check here; zero or negative
                // values count as absent, so an update cannot remove a lookup link.
                claim.GenderID = dto.GenderID.Value;
            }
            if (dto.PatientFinTypeID.HasValue && dto.PatientFinTypeID.Value > 0)
            {
                claim.PatientFinTypeID = dto.PatientFinTypeID.Value;
            }
            if (dto.NationalityID.HasValue && dto.NationalityID.Value > 0)
            {
                claim.NationalityID = dto.NationalityID.Value;
            }
            if (dto.DistrictID.HasValue && dto.DistrictID.Value > 0)
            {
                claim.DistrictID = dto.DistrictID.Value;
            }
            if (dto.MainInsurancePolicyID.HasValue && dto.MainInsurancePolicyID.Value > 0)
            {
                claim.MainInsurancePolicyID = dto.MainInsurancePolicyID.Value;
            }
            if (dto.MainPayerInsuranceCompanyID.HasValue && dto.MainPayerInsuranceCompanyID.Value > 0)
            {
                claim.MainPayerInsuranceCompanyID = dto.MainPayerInsuranceCompanyID.Value;
            }
            if (dto.TpaCompanyID.HasValue && dto.TpaCompanyID.Value > 0)
            {
                claim.TpaCompanyID = dto.TpaCompanyID.Value;
            }
            
            // Set user and timestamp
            claim.UpdatedBy = userId;
            // Local server time, the same clock CreatedAt uses.
            claim.UpdatedAt = DateTime.Now;

            // After saving, the claim is reloaded as a detail DTO so the caller sees the stored
            // state; a null reload throws a generic Exception.
            await _claimRepository.UpdateAsync(claim);
            return await _claimRepository.GetClaimDetailsAsync(claim.ID) ?? throw new Exception("Failed to retrieve updated claim");
        }
        #endregion

        #region Processing & Filtering

        /// <summary>
        /// Delegates entirely to the repository.
        /// </summary>
        public async Task<List<string>> GetUniqueGenderNamesAsync()
        {
            return await _claimRepository.GetUniqueGenderNamesAsync();
        }

        /// <summary>
        /// Get list of insurance companies from claims data for TPA dropdown
        /// </summary>
        public async Task<List<InsuranceCompanyDto>> GetInsuranceCompaniesFromClaimsAsync()
        {
            // Company names come from the claims data, so only companies that appear on some claim
            // are listed.
            var insuranceCompanyNames = await _claimRepository.GetInsuranceCompaniesAsync();
            var result = new List<InsuranceCompanyDto>();

            // Get TPA Company ID for Insurance Balance calculation
            var tpaCompanyId = await _lookupService.GetTpaCompanyIdAsync();
            // Balances for the TPA company are fetched once as a dictionary keyed by company name
            // and then looked up for each company, instead of one balance query per company.
            var insuranceBalances = await _claimRepository.GetInsuranceBalancesByInsuranceCompanyAndTpaAsync(tpaCompanyId);

            // Each company adds one stats query, so the repository and lookup service are called
            // three times plus once per company.
            foreach (var companyName in insuranceCompanyNames)
            {
                // Get basic claims statistics for this insurance company
                var (totalClaims, totalPayments, totalCoverage) = await _claimRepository.GetClaimsStatsByInsuranceCompanyAsync(companyName);

                // Get insurance balance from specific TPA
                decimal insuranceBalance = 0;
                // A company with no entry in the balance dictionary keeps a balance of 0.
                if (insuranceBalances.TryGetValue(companyName, out var balance))
                {
                    insuranceBalance = balance;
                }

                // Create insurance company DTO from claims data with balance
                var insuranceCompanyDto = new InsuranceCompanyDto
                {
                    CompanyName = companyName,
                    TotalClaims = totalClaims,
                    TotalPayments = totalPayments,
                    TotalCoverage = totalCoverage,
                    InsuranceBalance = insuranceBalance, // Added balance from TPA
                    NetBalance = totalPayments - totalCoverage // Balance = Payments - Coverage
                };

                // NetBalance comes only from the claim totals and ignores InsuranceBalance; e.g.
                // payments of 1000 and coverage of 750 give 250.
                result.Add(insuranceCompanyDto);
            }

            // Sorting happens after every DTO is built and uses the default string comparer on the
            // company name.
            return result.OrderBy(x => x.CompanyName).ToList();
        }

        /// <summary>
        /// Get filtered claims with pagination support for large datasets
        /// </summary>
        public async Task<(IEnumerable<ClaimDto> Claims, int TotalCount)> GetFilteredClaimsPagedAsync(
            string? insuranceCompanyName,
            int pageNumber,
            int pageSize)
        {
            // Filtering and paging are done entirely by the repository; a null company name is
            // passed through as is.
            return await _claimRepository.GetFilteredClaimsPagedAsync(insuranceCompanyName, pageNumber, pageSize);
        }
        #endregion

        #region Aging Buckets Management

        /// <summary>
        /// Walks every claim in pages of 1000, recomputes each claim's bucket, writes back only the
        /// changed ones, then builds a summary message and per-bucket ID lists.
        /// </summary>
        public async Task<AgingBucketResultDto> FromAgingBucketAsync()
        {
            // Fetch claims in batches to avoid memory issues with large datasets
            int batchSize = 1000;
            // Advances by the full batch size after every page, whether or not any claims on it
            // changed.
            int skip = 0;
            var claimsToUpdate = new List<Claim>();
            int totalProcessed = 0;
            int updatedCount = 0;
            var bucketCounts = new Dictionary<AgingBucket, int>();

            while (true)
            {
                var claims = await _claimRepository.GetClaimsWithPaginationAsync(skip, batchSize);

                // The loop stops at the first null or empty page; a short last page is still
                // processed, and one more fetch then returns empty.
                if (claims == null || !claims.Any())
                    break;

                totalProcessed += claims.Count();

                foreach (var claim in claims)
                {
                    // Recalculate aging bucket based on current time
                    var newBucket = claim.GetCurrentAgingBucket();
                    // The new bucket comes from the entity's own calculation; the stored value is
                    // kept only to detect a change.
                    var oldBucket = claim.AgingBucket;

                    // Update aging bucket statistics
                    if (bucketCounts.ContainsKey(newBucket))
                        bucketCounts[newBucket]++;
                    else
                        bucketCounts[newBucket] = 1;

                    // Only update if the bucket has changed
                    if (oldBucket != newBucket)
                    {
                        // Only claims whose bucket differs are queued, so updatedCount counts real
                        // changes while the distribution counts every processed claim.
                        claim.AgingBucket = newBucket;
                        claimsToUpdate.Add(claim);
                    }
                }

                // Update in batches to avoid memory issues
                if (claimsToUpdate.Count >= batchSize)
                {
                    // Flushes once the pending list reaches the batch size; since a page adds at
                    // most 1000, up to 1999 claims can be pending, e.g. 600 changes on page 1 and
                    // 500 on page 2 are written together as 1100.
                    await _claimRepository.UpdateRangeAsync(claimsToUpdate);
                    updatedCount += claimsToUpdate.Count;
                    claimsToUpdate.Clear();
                }

                skip += batchSize;
            }

            // Update remaining claims
            if (claimsToUpdate.Count > 0)
            {
                // Writes whatever stayed below the flush threshold after the last page.
                await _claimRepository.UpdateRangeAsync(claimsToUpdate);
                updatedCount += claimsToUpdate.Count;
            }

            // Ordered by the enum's integer value, so the message lists buckets in declared
            // numeric order, each as "Name: count".
            var statusBreakdown = bucketCounts
                .OrderBy(kvp => (int)kvp.Key)
                .Select(kvp => $"{kvp.Key}: {kvp.Value}")
                .ToList();

            string message = $"Updated aging buckets for {updatedCount} claims. Total claims processed: {totalProcessed}.";
            if (statusBreakdown.Any())
            {
                // Each bucket line is indented with "  - " under a header line; the header is left
                // out when no claims were processed.
                message += "\nAging Bucket distribution:\n" + string.Join("\n", statusBreakdown.Select(s => $"  - {s}"));
            }

            // Prepare bucket-specific lists
            var bucketISent1 = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.ISENT1);
            // These ten lookups run one after another once all updates are written, so the ID
            // lists reflect the recomputed buckets.
            var bucketOneToFifteen = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.OneToFifteen);
            var bucketSixteenToThirty = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.SixteenToThirty);
            var bucketThirtyOneToSixty = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.ThirtyOneToSixty);
            var bucketSixtyOneToNinety = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.SixtyOneToNinety);
            var bucketNinetyOneToOneHundredTwenty = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.NinetyOneToOneHundredTwenty);
            var bucketMoreThanOneHundredTwentyAdmitted = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.MoreThanOneHundredTwentyAdmitted);
            var bucketDischarged = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.Discharged);
            var bucketRejected = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.Rejected);
            var bucketUnknown = await _claimRepository.GetClaimsIdsInBucketAsync(AgingBucket.Unknown);

            // Success is set to true on every path that reaches here; repository failures surface
            // as exceptions instead of through this flag.
            return new AgingBucketResultDto
            {
                Success = true,
                Message = message,
                UpdatedCount = updatedCount,
                TotalProcessed = totalProcessed,

                // Separate lists per aging bucket
                BucketISENT1 = bucketISent1,
                BucketOneToFifteen = bucketOneToFifteen,
                BucketSixteenToThirty = bucketSixteenToThirty,
                BucketThirtyOneToSixty = bucketThirtyOneToSixty,
                BucketSixtyOneToNinety = bucketSixtyOneToNinety,
                BucketNinetyOneToOneHundredTwenty = bucketNinetyOneToOneHundredTwenty,
                BucketMoreThanOneHundredTwentyAdmitted = bucketMoreThanOneHundredTwentyAdmitted,
                BucketDischarged = bucketDischarged,
                BucketRejected = bucketRejected,
                BucketUnknown = bucketUnknown
            };
        }

        #endregion
    }
}
