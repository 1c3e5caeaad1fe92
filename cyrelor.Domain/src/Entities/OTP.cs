/*
 * Holds a one-time code with its target phone or email, expiry time, used flag, channel, attempt
 * counter and purpose; it has no logic of its own.
 */
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;

namespace cyrelor.Domain.Entities;

public class OTP : BaseEntity, IAggregateRoot
{
    public string Code { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public DateTime ExpiryTime { get; set; }
    public bool IsUsed { get; set; }
    public OTPChannels Channel { get; set; }
    public int Attempts { get; set; } = 0;
    public OTPFor OTPFor { get; set; }
}
