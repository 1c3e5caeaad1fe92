/*
 * Handles an insurance AR import from start to finish. It checks that the caller exists as a
 * database user and parses the uploaded file into claim records through the file parser. It then
 * stores the raw file, runs MER calculation on the parsed claims when fee schedule rules are
 * given, saves the claims through the claim repository and returns totals per category. Every
 * failure is answered with an ApiResult error rather than thrown. Parse failures are only logged,
 * so an unreadable file comes back as "No valid records found".
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using cyrelor.Application.Interfaces.MERCalculation;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace cyrelor.Application.Command
{
    public class ImportInsuranceARFileCommandHandler : IRequestHandler<ImportInsuranceARFileCommand, ApiResult<ImportClaimsResponse>>
    {
        private readonly IFileParserService _fileParserService;
        private readonly ICurrentUserProvider _currentUser;
        private readonly IClaimRepository _claimRepository;
        private readonly IConfiguration _configuration;
        private readonly IFileStorageService _fileStorage;
        private readonly DatabaseContext _context;
        private readonly ILogger _logger;
        private readonly IMERCalculationService _mERCalculationService;
        /// <summary>
        /// All collaborators come from dependency injection; the constructor only stores them and
        /// writes one log line.
        /// </summary>
        public ImportInsuranceARFileCommandHandler(IFileParserService fileParserService, ICurrentUserProvider currentUser, IClaimRepository claimRepository, DatabaseContext context, Microsoft.Extensions.Logging.ILogger<ImportInsuranceARFileCommandHandler> logger, IConfiguration configuration, IFileStorageService fileStorage, IMERCalculationService mERCalculationService)
        {
            _logger = logger;
            _logger.LogInformation("Setting comand handler object and dependencies.");
            _fileParserService = fileParserService;
            _currentUser = currentUser;
            _claimRepository = claimRepository;
            _context = context;
            _logger = logger;
            _configuration = configuration;
            _fileStorage = fileStorage;
            _mERCalculationService = mERCalculationService;
        }
        public async Task<ApiResult<ImportClaimsResponse>> Handle(ImportInsuranceARFileCommand request, CancellationToken cancellationToken)
        {
            try
            {


                _logger.LogInformation("in body of handle (_)");
                var userInfo = _currentUser.GetCurrentUser();
                // The user id from the current-user provider must match a stored user, and the
                // loaded entity is what the parser receives below.
                var sessionUser = await _context.Users.Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
                if (sessionUser == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // The extension is lower-cased before parsing, e.g. "Claims.XLSX" gives ".xlsx".
                var extension = Path.GetExtension(request.File.FileName).ToLower();

                // The stream is disposed when Handle returns, so parsing must finish before then;
                // the later upload is given the IFormFile itself, not this stream.
                using var stream = request.File.OpenReadStream();
                var currentUserInfo = _currentUser.GetCurrentUser();
                InsuranceARRecords? records = new InsuranceARRecords();
                try
                {
                    _logger.LogInformation("processing file.");
                    var payerTypeIds = request.PayerTyeIdList;
                    // A non-empty unidentified-claim list replaces the payer types sent to the
                    // parser with a fixed one-element list, but the request's own PayerTyeIdList
                    // is still the one handed to AddRangeAsync when saving.
                    if (request.UnIdentifiedClaimIdList != null && request.UnIdentifiedClaimIdList.Any())
                    {
                        payerTypeIds = new List<Guid>();
                        payerTypeIds.Add(Guid.Parse("00000000-0000-0000-0000-000000000000"));
                    }
                    records = await _fileParserService.ProcessFileAsync(stream, extension, request.RuleID, sessionUser, request.AppModuleId, payerTypeIds, request.UnIdentifiedClaimIdList);
                    _logger.LogInformation("processed file.");
                }
                catch (Exception ex)
                {
                    // Parse errors are logged and swallowed, so records keeps the instance built
                    // before the try and the emptiness check below decides the outcome.
                    _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                }
                // A null or claim-less result ends the request with not-found before anything is
                // uploaded or saved.
                if (records == null || !records.Claims.Any())
                {
                    return ApiResult.ResponseNotFound("No valid records found.");
                }

                var profileImageDirectory = _configuration["FilePaths:ProfileImages"];
                // The new Guid prefix keeps repeated uploads of one file apart, e.g. "ar.xlsx" is
                // stored as "<guid>_ar.xlsx"; Path.GetFileName drops any directory part of the
                // client-supplied name.
                var uniqueFileName = $"{Guid.NewGuid().ToString()}_{Path.GetFileName(request.File.FileName)}";
                var profileImagePath = Path.Combine(profileImageDirectory, uniqueFileName);

                // The file is stored before MER calculation and saving, so a server error in
                // either later step still leaves it in storage.
                await _fileStorage.UploadFileAsync(request.File, profileImagePath);

                // The importer id comes from the current-user provider, the same id that was
                // matched against the database above.
                records.ImportedById = currentUserInfo.Id;
                // MER calculation runs only when fee schedule rule ids were supplied, and a
                // failure there returns a server error before anything is saved.
                if (request.FeeScheduleRuleIds != null && request.FeeScheduleRuleIds.Any())
                {
                    try
                    { await _mERCalculationService.CalculateMerAsync(records.Claims, request.FeeScheduleRuleIds); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                        return ApiResult.ResponseServerError(ex.Message);
                    }
                }
                try
                {
                    _logger.LogInformation("saving data in db.");
                    // The repository receives the records, the request's payer type list, the
                    // client's file name and the generated storage path.
                    await _claimRepository.AddRangeAsync(records, request.AppModuleId, request.PayerTyeIdList, request.File.FileName, profileImagePath);
                    _logger.LogInformation("saved data in db.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                    return ApiResult.ResponseServerError(ex.Message);
                }
                _logger.LogInformation("setting imported claims count and repsonse object");
                // The response is built from the parsed records only after the save has succeeded.
                var importedClaims = SetImportedClaimResponse(records);


                _logger.LogInformation("response object is set and returning it.");

                return ApiResult<ApiResult>.ResponseSuccess(importedClaims);

            }
            catch (Exception ex)
            {
                // Any other exception, e.g. from storage or the user provider, is logged with its
                // inner message but answered with the outer exception's message.
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError(ex.Message);
            }

        }
        /// <summary>
        /// Copies the record-level totals, filling both the imported and the successfully imported
        /// fields from the same values, and then fills six category pairs from RuleList.
        /// </summary>
        private ImportClaimsResponse SetImportedClaimResponse(InsuranceARRecords records)
        {
            var rules = records.RuleList;
            var response = new ImportClaimsResponse()
            {
                RuleList = records.RuleList,
                TotalImportedClaims = records.TotalImportedClaims,
                TotalImportedClaimsBalance = records.TotalImportedClaimsBalance,
                TotalUnidentifiedClaims = records.TotalUnidentifiedClaims,
                TotalUnidentifiedClaimsBalance = records.TotalUnidentifiedClaimsBalance,
                TotalImportedSuccessfullyClaims = records.TotalImportedClaims,
                TotalImportedSuccessfullyClaimsBalance = records.TotalImportedClaimsBalance
            };
            var rule = new RuleDto();
            // Each category takes the first rule whose trimmed, lower-cased name contains a
            // keyword, so matching is by substring: a rule named "NSA Litigation" feeds both the
            // litigation and the NSA totals. When no rule matches, the count and balance fall back
            // to 0.
            rule = rules.Where(p => p.Name.ToLower().Trim().Contains("litigation")).FirstOrDefault();
            response.TotalLitigationClaims = rule?.TotalClaimsCount ?? 0;
            response.TotalLitigationClaimsBalance = rule?.TotalClaimsBalance ?? 0;
            rule = rules.Where(p => p.Name.ToLower().Trim().Contains("mva")).FirstOrDefault();
            response.TotalMVAClaims = rule?.TotalClaimsCount ?? 0;
            response.TotalMVAClaimsBalance = rule?.TotalClaimsBalance ?? 0;
            rule = rules.Where(p => p.Name.ToLower().Trim().Contains("nsa")).FirstOrDefault();
            response.TotalNSAClaims = rule?.TotalClaimsCount ?? 0;
            response.TotalNSAClaimsBalance = rule?.TotalClaimsBalance ?? 0;
            rule = rules.Where(p => p.Name.ToLower().Trim().Contains("wc")).FirstOrDefault();
            response.TotalWCClaims = rule?.TotalClaimsCount ?? 0;
            response.TotalWCClaimsBalance = rule?.TotalClaimsBalance ?? 0;
            rule = rules.Where(p => p.Name.ToLower().Trim().Contains("arbitration")).FirstOrDefault();
            response.TotalArbitrationClaims = rule?.TotalClaimsCount ?? 0;
            response.TotalArbitrationClaimsBalance = rule?.TotalClaimsBalance ?? 0;
            rule = rules.Where(p => p.Name.ToLower().Trim().Contains("commercial")).FirstOrDefault();
            response.TotalCommercialClaims = rule?.TotalClaimsCount ?? 0;
            response.TotalCommercialClaimsBalance = rule?.TotalClaimsBalance ?? 0;
            // Unidentified claims and the update message are taken straight from the parsed
            // records.
            response.UnIdentifiedClaims = records.UnIdentifiedClaims;
            response.UpdateMessage = records.UpdateMessage;
            return response;
        }
    }
}
