/*
 * Holds one user's currency, timezone, date format and time format. All four are required by the
 * constructor and then changed only through their setter methods, which store the value as given
 * without checks. UserId is the foreign key behind the User navigation.
 */
using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate;

public class Setting : BaseEntity
{
    public Setting(string currency, string timezone, string dateFormat, string timeFormat)
    {
        Currency = currency;
        Timezone = timezone;
        DateFormat = dateFormat;
        TimeFormat = timeFormat;
    }

    public string Currency { get; private set; }
    public string Timezone { get; private set; }
    public string DateFormat { get; private set; }
    public string TimeFormat { get; private set; }

    /// <summary>
    /// The attribute ties this key to the User navigation property below, so EF Core uses UserId
    /// for that relationship.
    /// </summary>
    [ForeignKey("User")]
    public Guid UserId { get; set; }

    public User User { get; set; }

    /// <summary>
    /// The value is stored unchanged; no format or code is checked here.
    /// </summary>
    public void SetCurrency(string currency)
    {
        Currency = currency;
    }

    public void SetTimezone(string timezone)
    {
        Timezone = timezone;
    }

    public void SetDateFormat(string dateFormat)
    {
        DateFormat = dateFormat;
    }

    public void SetTimeFormat(string timeFormat)
    {
        TimeFormat = timeFormat;
    }
}
