/*
 * Named placeholder with a ResolutionProperty string; TemplatePlaceholder rows position it on
 * templates.
 */
namespace cyrelor.Domain.Entities.AppealManagement
{
    public class Placeholder : BaseEntity, IAggregateRoot
    { 
        public Guid Id { get; set; }
        public string Name { get; set; }

        public string ResolutionProperty { get; set; }
    }
}
