/*
 * Adds a reusable FluentValidation rule that matches strings against the shared email pattern and
 * names the failing property in its message.
 */
using FluentValidation;
using cyrelor.Shared.Constants;

namespace cyrelor.Shared.Extensions
{
    public static class RuleBuilderExtensions
    {
        public static IRuleBuilderOptions<T,string> IsValidEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder) =>
            ruleBuilder
                .Matches(RegexPatterns.EmailRegexPattern)
                .WithMessage("'{PropertyName}' is an invalid email address.");
    }
}
