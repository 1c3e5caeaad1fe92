/*
 * Holds the storage bucket name, bound from configuration as options.
 */
namespace cyrelor.Infrastructure.Settings;

public class BucketSettings
{
    public const string Section = "BucketSettings";

    public string BucketName { get; init; } = default!;
}
