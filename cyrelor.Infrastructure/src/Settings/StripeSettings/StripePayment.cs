/*
 * An immutable record of one payment: customer id, receipt email, description, currency,
 * whole-number amount and payment id.
 */
namespace cyrelor.Infrastructure.Settings.StripeSettings
{
    public record StripePayment(
        string CustomerId,
        string ReceiptEmail,
        string Description,
        string Currency,
        long Amount,
        string PaymentId);
}
