/*
 * Issues and checks one-time passcodes kept as OTP rows in the database context. SendOTP validates
 * the request, draws a random six-digit code, saves the row with its expiry time and, for the
 * e-mail channel, fills an HTML template kept beside the running assembly and sends it. The caller
 * gets back the row id and channel, and VerifyOTP later needs that id together with the e-mail,
 * purpose and channel to find the row. Both methods turn any exception into a server-error result
 * instead of throwing.
 */
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.OTP;
using cyrelor.Application.Responses.OTP;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;
using OTP = cyrelor.Domain.Entities.OTP;

namespace cyrelor.Application.Services
{
    /// <summary>
    /// One-time passcodes: six digits, valid for a few minutes and a few tries, each good once.
    /// Only the e-mail channel has a sender; a code for another channel is stored and not sent.
    /// </summary>
    public class OTPService : IOTPService, IAppService
    {
        /// <summary>
        /// The expiry window, also written into the e-mail text so the message matches the stored
        /// ExpiryTime.
        /// </summary>
        private const int ExpiryMinutes = 5;
        /// <summary>
        /// Attempts is checked before the code is compared, so with 3 a code allows three wrong
        /// tries, and a fourth request is refused even when its code is right.
        /// </summary>
        private const int MaximumAttempts = 3;
        private const string EmailTemplatesFolderName = "EmailTemplates/OTP";

        /// <summary>
        /// Templates are found relative to the folder of the executing assembly's file, so
        /// OneTimePasscode.html must be deployed under EmailTemplates/OTP beside the binaries.
        /// </summary>
        private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string FolderPath = Path.Combine(RootFolderPath, EmailTemplatesFolderName);

        private readonly DatabaseContext _context;
        private readonly IEmailSender _emailSender;

        public OTPService(DatabaseContext context, IEmailSender emailSender)
        {
            _context = context;
            _emailSender = emailSender;
        }

        public async Task<ApiResult<SendOTPResponse>> SendOTP(SendOTPRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                // GetInt32(0, 1000000) draws from 0 to 999999 with a cryptographic generator, and
                // "D6" left-pads with zeros, so 42 becomes "000042" and every code is six
                // characters.
                var otp = new OTP
                {
                    Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"),
                    Email = request.Email,
                    PhoneNumber = request.PhoneNumber,
                    ExpiryTime = DateTime.UtcNow.AddMinutes(ExpiryMinutes),
                    Channel = request.Channel,
                    OTPFor = request.OTPFor,
                    Attempts = 0,
                    IsUsed = false
                };
                _context.OTP.Add(otp);
                // The row is saved before anything is sent, so if reading the template or sending
                // throws, the row remains while the caller gets only a server error.
                await _context.SaveChangesAsync();

                if (request.Channel == OTPChannels.Email)
                {
                    var templateHtml = await File.ReadAllTextAsync(Path.Combine(FolderPath, "OneTimePasscode.html"));
                    // Every occurrence of each placeholder is replaced by plain text substitution.
                    templateHtml = templateHtml.Replace("{Code}", otp.Code).Replace("{ExpiryMinutes}", ExpiryMinutes.ToString());
                    await _emailSender.SendEmailAsync(request.Email, "Your One-Time Passcode", templateHtml);
                }

                return ApiResult.ResponseSuccess(new SendOTPResponse { OTPId = otp.Id, Channel = otp.Channel });
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred when there is one, such as the
                // database error wrapped inside an update exception.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// A wrong code counts a try; a used or expired code, or one past its tries, is refused.
        /// </summary>
        public async Task<ApiResult<VerifyOTPResponse>> VerifyOTP(VerifyOTPRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                // All four fields must match, so knowing the id alone does not find the row.
                var otp = await _context.OTP.Where(o => o.Id == request.OTPId && o.Email == request.Email && o.OTPFor == request.OTPFor && o.Channel == request.Channel)
                    .FirstOrDefaultAsync();
                if (otp == null)
                    return ApiResult.ResponseNotFound("No OTP found! Please request a new one.");
                // The refusals run before the comparison, so a used, expired or exhausted code
                // never counts another try.
                if (otp.IsUsed)
                    return ApiResult.ResponseBadRequest("This OTP has already been used. Please request a new one.");
                // Both sides are UTC, since ExpiryTime was set from DateTime.UtcNow.
                if (otp.ExpiryTime < DateTime.UtcNow)
                    return ApiResult.ResponseBadRequest("This OTP has expired. Please request a new one.");
                if (otp.Attempts >= MaximumAttempts)
                    return ApiResult.ResponseBadRequest("Too many wrong attempts. Please request a new OTP.");

                // The codes are compared as text, so "42" does not match the stored "000042".
                if (otp.Code != request.Code)
                {
                    otp.Attempts++;
                    // Saved at once so the count of wrong tries carries over to the next request.
                    await _context.SaveChangesAsync();
                    return ApiResult.ResponseBadRequest("The OTP you entered is incorrect.");
                }

                // Marking it used makes a second verify with the same code stop at the IsUsed
                // check.
                otp.IsUsed = true;
                await _context.SaveChangesAsync();
                // Verified carries the string form of true, not a bool.
                return ApiResult.ResponseSuccess(new VerifyOTPResponse { Verified = bool.TrueString, Channel = otp.Channel });
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }
}
