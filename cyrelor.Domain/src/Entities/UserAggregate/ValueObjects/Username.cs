/*
 * A value object that stores a username trimmed and lowercased. Because the field is normalized,
 * two usernames that differ only in case or surrounding spaces compare equal.
 */
namespace cyrelor.Domain.Entities.UserAggregate.ValueObjects;

public sealed record Username
{
    private readonly string _username;

    public Username(string name) => UniqueName = name;

    private Username()
    {
    }

    public string UniqueName
    {
        get
        {
            return _username;
        }

        init
        {
            // A null name becomes an empty string, and " Mixed Case " becomes "mixed case".
            _username = value?.Trim().ToLowerInvariant() ?? string.Empty;
        }
    }

    public override string ToString() => UniqueName;
}
