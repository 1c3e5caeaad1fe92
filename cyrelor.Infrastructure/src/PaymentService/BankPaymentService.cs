/*
 * Implements IPaymentService with a Payment method that throws NotImplementedException on each
 * call, so no payment is made through it.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Settings.StripeSettings;

namespace cyrelor.Infrastructure.PaymentService;

public class BankPaymentService : IPaymentService
{
   
    public Task<StripePayment> Payment(StripeAddCustomer customer, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
