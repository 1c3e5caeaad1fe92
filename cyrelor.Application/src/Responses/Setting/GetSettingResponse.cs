/*
 * Returns date format, time format and time zone strings; each starts null until assigned.
 */
namespace cyrelor.Application.Responses.Setting
{
    public class GetSettingResponse
    {
       

        public string DateFormat { get; set; } = null!;

        public string TimeFormat { get; set; } = null!;

        public string TimeZone { get; set; } = null!;
    }
}
