/*
 * Result shape shared by API responses: a message, a ResultStatus and FluentValidation failures.
 */
using FluentValidation.Results;
using cyrelor.Shared.Enums;

namespace cyrelor.Shared.Result;

public interface IApiResult
{
  public string Message { get; }

  public ResultStatus Status { get; }

  public List<ValidationFailure> Errors { get; }
}
