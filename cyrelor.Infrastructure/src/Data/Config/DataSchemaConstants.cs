/*
 * Shared maximum lengths for string fields, from 20 for small strings up to 6000 for text.
 */
namespace cyrelor.Infrastructure.Data.Config;

public static class DataSchemaConstants
{
    public const int DEFAULT_SMALL_STRING_LENGTH = 20;
    public const int DEFAULT_STRING_LENGTH = 199;
    public const int DEFAULT_LONG_STRING_LENGTH = 500;
    
    public const int DEFAULT_NAME_LENGTH = 26;
    
    public const int DEFAULT_EMAIL_LENGTH = 200;
    
    public const int DEFAULT_PASSWORD_LENGTH = 50;
    
    public const int DEFAULT_ADDRESS_LENGTH = 150;
    
    /// <summary>
    /// The description (5000) and text (6000) limits are far above the long-string limit of 500.
    /// </summary>
    public const int DEFAULT_DESCRIPTION_LENGTH = 5000;
    
    public const int DEFAULT_TEXT_LENGTH = 6000;
}
