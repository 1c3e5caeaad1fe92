/*
 * A link entity joining a user to a ClaimConfigurationRuleFieldValue that serves as the payer
 * type, keyed by PayerTypeId.
 */
using System;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.UserAggregate;

public class UserPayerType : BaseEntity, IAggregateRoot
{
    public Guid UserId { get; set; }
    public Guid PayerTypeId { get; set; }
    
    public virtual User User { get; set; }
    public virtual ClaimConfigurationRuleFieldValue PayerType { get; set; }
}
