/*
 * Same shape as the get response: date format, time format and time zone, each null until
 * assigned.
 */
namespace cyrelor.Application.Responses.Setting
{
    public class UpdateSettingResponse
    {
    

        public string DateFormat { get; set; } = null!;

        public string TimeFormat { get; set; } = null!;

        public string TimeZone { get; set; } = null!;
    }
}
