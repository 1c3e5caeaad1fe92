namespace cyrelor.Shared.Constants;

/// <summary>
/// Upper length bounds the request validators share; EMAIL matches the e-mail column's length.
/// </summary>
public static class MaximumAcceptableLength
{
    public const int EMAIL = 200;
    public const int PHONENO = 20;
}
