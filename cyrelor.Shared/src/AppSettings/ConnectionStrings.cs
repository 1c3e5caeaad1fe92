using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.AppSettings;

/// <summary>
/// Bound from the ConnectionStrings section: the database to use and an optional collation.
/// </summary>
public sealed class ConnectionStrings : IAppOptions
{
    public static string ConfigSectionPath => nameof(ConnectionStrings);

    [Required]
    public string Database { get; private init; }
    public string? Collation { get; private init; }
}
