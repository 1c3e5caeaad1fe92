/*
 * An immutable record that pairs a customer's name and email with a customer id.
 */
namespace cyrelor.Infrastructure.Settings.StripeSettings
{
    public record StripeCustomer (
        string Name,
        string Email,
        string CustomerId);
    
}
