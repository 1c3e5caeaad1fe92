/*
 * Implements IPaymentService with a Payment method that throws NotImplementedException on each
 * call, so no payment occurs.
 */
using cyrelor.Infrastructure.Settings.StripeSettings;

namespace cyrelor.Infrastructure.PaymentService;

public class JazzCashPaymentService : IPaymentService
{
    public Task<StripePayment> Payment(StripeAddCustomer customer, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
