/*
 * Parses an uploaded claims file, runs MER calculation on the parsed claims with the requested fee
 * schedule rules, and returns those claims with the original and stored file names. It does not
 * write to the database. The steps run in this order: a database check of the current user,
 * parsing through ProcessFileForMERAsync, storing the raw file, then calculation. Parse failures
 * are only logged and come back as not-found. Calculation failures and other errors become server
 * errors carrying the inner exception's message when there is one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using cyrelor.Application.Interfaces.MERCalculation;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.PaymentValidation.MERCalculation;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Command
{
    public class ImportMERCalculationCommandHandler : IRequestHandler<ImportMERCalculationCommand, ApiResult<FileUploadResponse>>
    {
        private readonly IFileParserService _fileParserService;
        private readonly ICurrentUserProvider _currentUser;
        private readonly IClaimRepository _claimRepository;
        private readonly IConfiguration _configuration;
        private readonly IFileStorageService _fileStorage;

        private readonly DatabaseContext _context;
        private readonly ILogger<LocalStorageService> _logger;
        private readonly IMERCalculationService _mERCalculationService;
        /// <summary>
        /// Dependencies come from injection; because the logger is typed to LocalStorageService,
        /// this handler's entries are written under that category.
        /// </summary>
        public ImportMERCalculationCommandHandler(IFileParserService fileParserService, ICurrentUserProvider currentUser, IClaimRepository claimRepository, DatabaseContext context, ILogger<LocalStorageService> logger, IConfiguration configuration, IFileStorageService fileStorage, IMERCalculationService mERCalculationService)
        {

            _fileParserService = fileParserService;
            _currentUser = currentUser;
            _claimRepository = claimRepository;
            _context = context;
            _logger = logger;
            _configuration = configuration;
            _fileStorage = fileStorage;
            _mERCalculationService = mERCalculationService;
        }
        public async Task<ApiResult<FileUploadResponse>> Handle(ImportMERCalculationCommand request, CancellationToken cancellationToken)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                // The caller must exist as a database user; otherwise unauthorized is returned
                // before the file is opened.
                var sessionUser = await _context.Users.Where(query => query.Id == userInfo.Id).FirstOrDefaultAsync();
                if (sessionUser == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // The lower-cased extension, e.g. ".csv" for "mer.CSV", goes to the parser
                // together with the stream.
                var extension = Path.GetExtension(request.File.FileName).ToLower();

                using var stream = request.File.OpenReadStream();
                var currentUserInfo = _currentUser.GetCurrentUser();
                // No payer types or unidentified claim ids are passed to the parser on this path.
                InsuranceARRecordsForMER? records = new InsuranceARRecordsForMER();
                try
                {
                    records = await _fileParserService.ProcessFileForMERAsync(stream, extension, request.RuleID, sessionUser, request.AppModuleId);
                }
                catch (Exception ex)
                {
                    // Parse errors are logged at information level and swallowed, so records keeps
                    // the freshly built instance and the emptiness check below decides the
                    // outcome.
                    _logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                }
                if (records == null || !records.Claims.Any())
                {
                    // Nothing is uploaded or calculated when parsing yields no claims.
                    return ApiResult.ResponseNotFound("No valid records found.");
                }

                var profileImageDirectory = _configuration["FilePaths:ProfileImages"];
                // The Guid prefix makes each stored name unique, e.g. "fees.xlsx" becomes
                // "<guid>_fees.xlsx", even for repeated uploads of the same file.
                var uniqueFileName = $"{Guid.NewGuid().ToString()}_{Path.GetFileName(request.File.FileName)}";
                var profileImagePath = Path.Combine(profileImageDirectory, uniqueFileName);

                // Storage happens before calculation, so the file stays stored even if the
                // calculation then fails.
                await _fileStorage.UploadFileAsync(request.File, profileImagePath);

                records.ImportedById = currentUserInfo.Id;
                try
                {
                    // Calculation always runs here with FeeScheduleRuleIds exactly as given, and
                    // the response returns records.Claims as they stand after this call.
                    await _mERCalculationService.CalculateMerAsync(records.Claims, request.FeeScheduleRuleIds);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.InnerException?.Message ?? ex.Message);
                    return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
                }

                // Since no repository call is made, this response is the only way the calculated
                // claims leave the handler.
                var data = new FileUploadResponse
                {
                    Claims = records.Claims,
                    FileName = request.File.FileName, // Original file name
                    UploadedFileName = profileImagePath // Uploaded file path
                };
                return ApiResult<ApiResult>.ResponseSuccess(data);

            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex.InnerException?.Message ?? ex.Message);
                // Unexpected failures return a server error carrying the inner exception's message
                // if present, otherwise the exception's own message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }

        }

        private ImportClaimsResponse SetImportedClaimResponse(InsuranceARRecords records)
        {
            var rules = records.RuleList;
            var response = new ImportClaimsResponse()
            {
                TotalImportedClaims = records.TotalImportedClaims,
                TotalImportedClaimsBalance = records.TotalImportedClaimsBalance,
                TotalUnidentifiedClaims = records.TotalUnidentifiedClaims,
                TotalUnidentifiedClaimsBalance = records.TotalUnidentifiedClaimsBalance,
                TotalImportedSuccessfullyClaims = records.TotalImportedClaims,
                TotalImportedSuccessfullyClaimsBalance = records.TotalImportedClaimsBalance
            };
            var rule = new RuleDto();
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
            return response;
        }
    }
}
