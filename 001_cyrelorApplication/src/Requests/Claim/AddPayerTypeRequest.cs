using FluentValidation;
using System;
using cyrelor.Shared;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

/// <summary>
/// Holds only the payer type name.
/// </summary>
public class AddPayerTypeRequest : BaseRequestWithValidation
{
    public string Type { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddPayerTypeRequestValidator>(this);
    }
}
