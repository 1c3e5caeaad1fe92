namespace cyrelor.Infrastructure.Settings.StripeSettings
{
    /// <summary>
    /// A charge of Amount (in the currency's smallest unit) to a Stripe customer.
    /// </summary>
    public record StripeAddPayment(
        string CustomerId,
        string ReceiptEmail,
        string Description,
        string Currency,
        long Amount);
}
