/*
 * Carries one department name. ValidateAsync runs AddTransferredDepartmentRequestValidator on it
 * and keeps the outcome in ValidationResult.
 */
using cyrelor.Shared;
using System;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class AddTransferredDepartmentRequest : BaseRequestWithValidation
{
    public string Department { get; set; }

    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddTransferredDepartmentRequestValidator>(this);
    }
}
