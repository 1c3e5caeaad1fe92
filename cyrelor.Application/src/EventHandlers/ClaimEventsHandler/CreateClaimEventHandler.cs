using MediatR;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Repositories;

namespace cyrelor.Application.EventHandlers.ClaimEventsHandler
{
    /// <summary>
    /// A new claim goes to the users of its module by the workload rules, as imported claims do
    /// (IClaimRepository.AssignClaimsToUsersAsync).
    /// </summary>
    public class CreateClaimEventHandler : INotificationHandler<CreateClaimDomainEvent>
    {
        private readonly IClaimRepository _claimRepository;

        public CreateClaimEventHandler(IClaimRepository claimRepository)
        {
            _claimRepository = claimRepository;
        }

        public async Task Handle(CreateClaimDomainEvent notification, CancellationToken cancellationToken)
        {
            await _claimRepository.AssignClaimsToUsersAsync([notification.claim], notification.claim.AppModuleId);
        }
    }
}
