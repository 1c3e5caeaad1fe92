/*
 * Factories for the non-generic API result: each creates an instance with one ResultStatus, most
 * with an overload that also fills Message, and the bad-request overload fills Errors from
 * validation failures. ErrorList carries those FluentValidation failures into that overload.
 */
using FluentValidation.Results;
using cyrelor.Shared.Enums;

namespace cyrelor.Shared.Result;

/// <summary>
/// Passes itself as the type argument of the generic base, so that base is closed over this
/// non-generic type.
/// </summary>
public class ApiResult : ApiResult<ApiResult>
{
    /// <summary>
    /// Public parameterless constructor lets callers or serializers create an instance without a
    /// status argument.
    /// </summary>
    public ApiResult()
    {
    }

    /// <summary>
    /// Only this assembly and derived types can set a status directly; other callers go through the
    /// static factories below.
    /// </summary>
    protected internal ApiResult(ResultStatus status) : base(status)
    {
    }

    public static ApiResult ResponseSuccess()
    {
        return new ApiResult(ResultStatus.Ok);
    }

    /// <summary>
    /// The message overloads differ from the bare ones only in setting Message; failure statuses
    /// such as Unauthorized reuse the same Message property for their error text.
    /// </summary>
    public static ApiResult ResponseSuccess(string successMessage)
    {
        return new ApiResult(ResultStatus.Ok) { Message = successMessage };
    }

    public static ApiResult ResponseCreated()
    {
        return new ApiResult(ResultStatus.Created);
    }

    public static ApiResult ResponseCreated(string message)
    {
        return new ApiResult(ResultStatus.Created) { Message = message };
    }

    public static ApiResult ResponseAccepted()
    {
        return new ApiResult(ResultStatus.Accepted);
    }

    public static ApiResult ResponseAccepted(string message)
    {
        return new ApiResult(ResultStatus.Accepted) { Message = message };
    }

    /// <summary>
    /// NoContent is the only status here with no message overload.
    /// </summary>
    public static ApiResult ResponseNoContent()
    {
        return new ApiResult(ResultStatus.NoContent);
    }

    public static ApiResult ResponseFound()
    {
        return new ApiResult(ResultStatus.Found);
    }

    public static ApiResult ResponseFound(string message)
    {
        return new ApiResult(ResultStatus.Found) { Message = message };
    }

    public static ApiResult ResponseNotModified()
    {
        return new ApiResult(ResultStatus.NotModified);
    }

    public static ApiResult ResponseNotModified(string message)
    {
        return new ApiResult(ResultStatus.NotModified) { Message = message };
    }

    public static ApiResult ResponseBadRequest()
    {
        return new ApiResult(ResultStatus.BadRequest);
    }

    public static ApiResult ResponseBadRequest(string message)
    {
        return new ApiResult(ResultStatus.BadRequest) { Message = message };
    }

    /// <summary>
    /// A null ErrorList, or one whose list is null, gives an empty Errors collection instead of
    /// null; Message stays unset.
    /// </summary>
    public static ApiResult ResponseBadRequest(ErrorList error)
    {
        return new ApiResult(ResultStatus.BadRequest)
        {
            Errors = error?.ErrorMessages ?? []
        };
    }

    public static ApiResult ResponseUnauthorized()
    {
        return new ApiResult(ResultStatus.Unauthorized);
    }

    /// <summary>
    /// errorMessage goes into Message, not Errors, so clients read a single text rather than a list
    /// of failures.
    /// </summary>
    public static ApiResult ResponseUnauthorized(string errorMessage)
    {
        return new ApiResult(ResultStatus.Unauthorized) { Message = errorMessage };
    }

    public static ApiResult ResponsePaymentRequired()
    {
        return new ApiResult(ResultStatus.PaymentRequired);
    }

    public static ApiResult ResponsePaymentRequired(string errorMessage)
    {
        return new ApiResult(ResultStatus.PaymentRequired) { Message = errorMessage };
    }

    public static ApiResult ResponseForbidden()
    {
        return new ApiResult(ResultStatus.Forbidden);
    }

    public static ApiResult ResponseForbidden(string errorMessage)
    {
        return new ApiResult(ResultStatus.Forbidden) { Message = errorMessage };
    }

    public static ApiResult ResponseNotFound()
    {
        return new ApiResult(ResultStatus.NotFound);
    }

    public static ApiResult ResponseNotFound(string errorMessage)
    {
        return new ApiResult(ResultStatus.NotFound) { Message = errorMessage };
    }

    public static ApiResult ResponseConflict()
    {
        return new ApiResult(ResultStatus.Conflict);
    }

    public static ApiResult ResponseConflict(string message)
    {
        return new ApiResult(ResultStatus.Conflict) { Message = message };
    }

    public static ApiResult ResponseGone()
    {
        return new ApiResult(ResultStatus.Gone);
    }

    public static ApiResult ResponseGone(string message)
    {
        return new ApiResult(ResultStatus.Gone) { Message = message };
    }

    public static ApiResult ResponseLocked()
    {
        return new ApiResult(ResultStatus.Locked);
    }

    public static ApiResult ResponseLocked(string message)
    {
        return new ApiResult(ResultStatus.Locked) { Message = message };
    }

    public static ApiResult ResponseServerError()
    {
        return new ApiResult(ResultStatus.InternalServerError);
    }

    public static ApiResult ResponseServerError(string errorMessage)
    {
        return new ApiResult(ResultStatus.InternalServerError) { Message = errorMessage };
    }
}

/// <summary>
/// Wraps FluentValidation failures so ResponseBadRequest(ErrorList) can copy them into Errors; the
/// list is stored as given, not copied.
/// </summary>
public record ErrorList
{
    public ErrorList(List<ValidationFailure> ErrorMessages)
    {
        this.ErrorMessages = ErrorMessages;
    }

    public List<ValidationFailure> ErrorMessages { get; init; }
};
