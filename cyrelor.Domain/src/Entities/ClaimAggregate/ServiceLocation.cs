/*
 * Place where services are given, identified by name, address and NPI number.
 */
namespace cyrelor.Domain.Entities.ClaimAggregate
{
    public class ServiceLocation : BaseEntity, IAggregateRoot
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string NPI { get; set; }
    }
}
