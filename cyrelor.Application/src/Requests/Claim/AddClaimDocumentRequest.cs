/*
 * Binds an uploaded file, an optional file name and the target claim id. Nothing in this class
 * validates them.
 */
using FluentValidation;
using System;
using cyrelor.Shared;
using MediatR;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Requests.Claim;

public class AddClaimDocumentRequest
{
    public IFormFile? file { get; set; }
    public string? fileName { get; set; }
    public Guid claimId { get; set; }
}
