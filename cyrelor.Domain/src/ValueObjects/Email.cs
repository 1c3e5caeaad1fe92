/*
 * A value object wrapping an email address, which is stored as given and returned by ToString.
 */
namespace cyrelor.Domain.ValueObjects;

public sealed record Email
{
    private readonly string _emailAddress;
    public Email(string address) => Address = address;
    private Email()
    {
    }

    public string Address { get; set; }

    public override string ToString() => Address;
}
