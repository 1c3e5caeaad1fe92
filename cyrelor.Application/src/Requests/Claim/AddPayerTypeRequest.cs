using FluentValidation;
using System;
using cyrelor.Shared;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

/// <summary>
/// The payer type name and the module whose "Payer Type" field takes it.
/// </summary>
public class AddPayerTypeRequest : BaseRequestWithValidation
{
    public string Type { get; set; }
    public Guid? ModuleId { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddPayerTypeRequestValidator>(this);
    }
}
