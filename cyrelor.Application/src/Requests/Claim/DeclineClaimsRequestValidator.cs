/*
 * Validator type that DeclineClaimsRequest.ValidateAsync passes to LazyValidator.
 */
using FluentValidation;

namespace cyrelor.Application.Requests.Claim;

public class DeclineClaimsRequestValidator :AbstractValidator<DeclineClaimsRequest>
{
    
}
