namespace cyrelor.Infrastructure.Settings.StripeSettings
{
    /// <summary>
    /// The customer to create in Stripe with the card to charge.
    /// </summary>
    public record StripeAddCustomer(
        string Name,
        string Email,
        StripeCreditCard CreditCard);

    public record StripeCreditCard(
        string CardNumber,
        string ExpirationYear,
        string ExpirationMonth,
        string Cvc);
}
