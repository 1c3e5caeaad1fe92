/*
 * Accepts a value only when its ToString() text parses as an int above zero; null, 0, "1.5" and
 * out-of-range numbers fail.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.ValidationAttributes;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class RequiredGreaterThanZeroAttribute : ValidationAttribute
{
    public override bool IsValid(object? value) =>
        value is not null && int.TryParse(value.ToString(), out var number)
                          && number > 0;
}
