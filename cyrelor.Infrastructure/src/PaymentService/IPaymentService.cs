/*
 * Makes a Stripe payment for a customer; the result may be null.
 */
using cyrelor.Infrastructure.Settings.StripeSettings;

namespace cyrelor.Infrastructure.PaymentService;

public interface IPaymentService
{
    Task<StripePayment?> Payment(StripeAddCustomer customer, CancellationToken cancellationToken);
}
