// Stand-in for the Throw package, which is not served: only the member the project calls.
using System.Runtime.CompilerServices;

namespace Throw;

public static class ThrowExtensions
{
    /// <summary>
    /// Throws ArgumentNullException when the value is null; returns the value otherwise.
    /// </summary>
    public static T ThrowIfNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(value, paramName);
        return value;
    }
}
