namespace cyrelor.Shared.Constants;

/// <summary>
/// Lower length bounds the request validators share.
/// </summary>
public static class MinimumAcceptableLength
{
    public const int GENERAL = 2;
    public const int PASSWORD = 5;
    public const int PHONENO = 7;
}
