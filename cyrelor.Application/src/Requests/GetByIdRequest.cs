/*
 * Wraps an entity id for a lookup and validates it with GetByIdRequestValidator, which
 * LazyValidator runs when ValidateAsync is called.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Threading.Tasks;


namespace cyrelor.Application.Requests
{
    public class GetByIdRequest : BaseRequestWithValidation
    {
        public GetByIdRequest(Guid id) => Id = id;

        public GetByIdRequest(string id)
        {
            // Text that does not parse, such as "abc", becomes Guid.Empty instead of throwing, so
            // the NotEmpty rule rejects it later.
            Id = Guid.TryParse(id, out Guid parsedId) ? parsedId : Guid.Empty;
        }

        public Guid Id { get; }
        public override async Task ValidateAsync() =>
            ValidationResult = await LazyValidator.ValidateAsync<GetByIdRequestValidator>(this);
    }

    public class GetByIdRequestValidator : AbstractValidator<GetByIdRequest>
    {
        public GetByIdRequestValidator()
        {
            RuleFor(req => req.Id).NotNull().NotEmpty();
        }
    }
}
