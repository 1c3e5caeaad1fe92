/*
 * Charges a card through Stripe in two stages. AddStripeCustomerAsync turns the caller's card
 * details into a Stripe token and creates a customer whose payment source is that token. Payment
 * calls it, then creates a charge against that new customer and copies the charge's fields into a
 * StripePayment.
 */
using Stripe;
using cyrelor.Infrastructure.Settings.StripeSettings;
using Token = Stripe.Token;

namespace cyrelor.Infrastructure.PaymentService;

public class StripePaymentService : IPaymentService
{
    private const string StripeSecretKey = "your_stripe_secret_key";
    private const string StripePublicKey = "your_stripe_public_key";

    private readonly TokenService _tokenService;
    private readonly CustomerService _customerService;
    private readonly ChargeService _chargeService;
    
    public StripePaymentService(TokenService tokenService,
        CustomerService customerService, ChargeService chargeService)
    {
        _tokenService = tokenService;
        _customerService = customerService;
        _chargeService = chargeService;

    }
    
    /// <summary>
    /// The token must exist before the customer, because the customer's Source is the token's Id; a
    /// declined or invalid card therefore fails at the token call, before any customer is created.
    /// </summary>
    public async Task<StripeCustomer> AddStripeCustomerAsync(StripeAddCustomer addCustomer, CancellationToken cancellationToken)
    {
        // Create a Card Token
        TokenCreateOptions cardTokenCreateOptions = new()
        {
            Card = new TokenCardOptions
            {
                Name = addCustomer.Name,
                Number = addCustomer.CreditCard.CardNumber,
                ExpYear = addCustomer.CreditCard.ExpirationYear,
                ExpMonth = addCustomer.CreditCard.ExpirationMonth,
                Cvc = addCustomer.CreditCard.Cvc,
                AddressCity = "Sector Example Islamabad",
                AddressCountry = "PakistannN",
                AddressLine1 = "Example Street 1",
                AddressLine2 = "House # 1",
                AddressState = "Islamabad Capital Territory (ICT)",
                AddressZip = "44000",
                Currency = "PKR"
            }
        };
        Token token = await _tokenService.CreateAsync(cardTokenCreateOptions, cancellationToken: cancellationToken);
        
        // Add Stripe Customer
        CustomerCreateOptions customerCreateOptions = new()
        {
            Name = addCustomer.Name,
            Email = addCustomer.Email,
            Source = token.Id
        };
        // Only the name, email and Stripe Id of the created customer are kept in the returned
        // StripeCustomer.
        Customer customer = await _customerService.CreateAsync(customerCreateOptions, cancellationToken: cancellationToken);

        return new StripeCustomer(customer.Name, customer.Email, customer.Id);

    }

    /// <summary>
    /// Every call creates a fresh Stripe customer from the given card before charging, so paying
    /// twice with the same card yields two customers and two charges.
    /// </summary>
    public async Task<StripePayment> Payment(StripeAddCustomer customer, CancellationToken cancellationToken)
    {
        try
        {
            // Stripe amounts are in the currency's smallest unit, so 12800L in USD is a charge of
            // 128.00 dollars; the receipt email, description, currency and amount are fixed here,
            // not taken from the caller.
            StripeAddPayment addCustomer = new StripeAddPayment(
                (await AddStripeCustomerAsync(customer, cancellationToken)).CustomerId,
                "buyer@example.com",
                "Servie tax deducted for cyrelor.example item -> Mobile purchased. on $128",
                "USD",
                12800L);
        
            ChargeCreateOptions options = new ChargeCreateOptions
            {
                Customer = addCustomer.CustomerId,
                ReceiptEmail = addCustomer.ReceiptEmail,
                Description = addCustomer.Description,
                Currency = addCustomer.Currency,
                Amount = addCustomer.Amount
            };
        
            var charge = await _chargeService.CreateAsync(options, cancellationToken: cancellationToken);
             
            // The returned Id is the Stripe charge Id, distinct from the customer Id in the first
            // field.
            return new StripePayment(charge.CustomerId, charge.ReceiptEmail, charge.Description, charge.Currency, charge.Amount, charge.Id);
        }
        catch (Exception exception)
        {
            // The exception is written to the console and rethrown unchanged, so a failure at the
            // token, customer or charge step still reaches the caller.
            Console.WriteLine(exception);
            throw;
        }
        
        
    }
}
