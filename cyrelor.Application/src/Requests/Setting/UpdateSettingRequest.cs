using System;

namespace cyrelor.Application.Requests.Setting;

/// <summary>
/// Display preferences; no validation rules are attached to them.
/// </summary>
public class UpdateSettingRequest
{

    // date format
    public string DateFormat { get; set; }

    // time format
    public string TimeFormat { get; set; }

    // time zone
    public string TimeZone { get; set; }
}
