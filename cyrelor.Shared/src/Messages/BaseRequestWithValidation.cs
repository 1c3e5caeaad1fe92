/*
 * Base for requests that validate themselves; the result starts empty, so IsValid is true until a
 * ValidateAsync implementation sets a new result, and neither appears in JSON.
 */
using FluentValidation.Results;
using Newtonsoft.Json;

namespace cyrelor.Shared.Messages;

public abstract class BaseRequestWithValidation
    : IRequest
{
    protected BaseRequestWithValidation() => ValidationResult = new ValidationResult();

    [JsonIgnore] 
    public ValidationResult ValidationResult { get; protected set; }
    [JsonIgnore] 
    public bool IsValid => ValidationResult.IsValid;
    public abstract Task ValidateAsync();
}
