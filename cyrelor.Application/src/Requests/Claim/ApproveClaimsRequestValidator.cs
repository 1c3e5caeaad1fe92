/*
 * Validator type that ApproveClaimsRequest.ValidateAsync hands to LazyValidator.
 */
using FluentValidation;

namespace cyrelor.Application.Requests.Claim;

public class ApproveClaimsRequestValidator : AbstractValidator<ApproveClaimsRequest>
{
      
}
