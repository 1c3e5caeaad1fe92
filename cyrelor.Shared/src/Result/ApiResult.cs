/*
 * Wraps an API outcome as a value together with a ResultStatus, a message, an optional location
 * and a list of validation failures, all exposed to System.Text.Json. Static factories, grouped by
 * HTTP status class, create a result for each status. Factories that carry no value return the
 * non-generic ApiResult, which an implicit operator lifts into ApiResult<T> by copying its status,
 * errors and message. Other implicit operators let a bare T be returned where ApiResult<T> is
 * expected and let a result be read back as its Value. IsSuccess is computed from Status each time
 * rather than stored.
 */
using FluentValidation.Results;
using cyrelor.Shared.Enums;
using System.Text.Json.Serialization;

namespace cyrelor.Shared.Result;

public class ApiResult<T> : IApiResult
{
    /// <summary>
    /// JsonInclude lets System.Text.Json read and write these properties even though their setters
    /// are protected.
    /// </summary>
    [JsonInclude]
    public string Message { get; protected set; } = string.Empty;

    [JsonInclude]
    public string Location { get; protected set; } = string.Empty;

    [JsonInclude]
    public List<ValidationFailure> Errors { get; protected set; } = new();

    protected ApiResult() { }

    /// <summary>
    /// Leaves Status at the enum's default member, so IsSuccess for results built this way depends
    /// on which ResultStatus member that is.
    /// </summary>
    public ApiResult(T value) => Value = value;
    protected internal ApiResult(T value, string message) : this(value)
    {
        Message = message;
    }

    protected ApiResult(ResultStatus status) => Status = status;

    /// <summary>
    /// Returns Value whatever the Status, so a failure converted from ApiResult unwraps to
    /// default(T).
    /// </summary>
    public static implicit operator T(ApiResult<T> result) => result.Value;

    public static implicit operator ApiResult<T>(T value) => new(value);

    /// <summary>
    /// Status, Errors and Message are copied; Value is default and Location stays empty. For
    /// example, returning ResponseNotFound("missing") from a method typed ApiResult&lt;Order&gt;
    /// yields NotFound with a null Value.
    /// </summary>
    public static implicit operator ApiResult<T>(ApiResult result) => new(default(T)!)
    {
        Status = result.Status,
        Errors = result.Errors,
        Message = result.Message
    };

    [JsonInclude]
    public T Value { get; init; }

    /// <summary>
    /// Kept out of JSON because a Type object is runtime metadata, not data.
    /// </summary>
    [JsonIgnore]
    public Type ValueType => typeof(T);

    [JsonInclude]
    public ResultStatus Status { get; protected set; }

    /// <summary>
    /// Only these three statuses count as success, so Accepted, Found and NotModified all report
    /// false.
    /// </summary>
    public bool IsSuccess =>
        Status
            is ResultStatus.Ok or ResultStatus.Created or ResultStatus.NoContent;

    #region 2xx - Successful. The server has successfully fulfilled the request

    /// <summary>
    /// The non-generic factories build the separate ApiResult type through target-typed new;
    /// callers get ApiResult&lt;T&gt; only through the implicit conversion.
    /// </summary>
    public static ApiResult ResponseSuccess() => new(ResultStatus.Ok);
    public static ApiResult ResponseSuccess(string successMessage) =>
        new(ResultStatus.Ok)
        {
            Message = successMessage
        };
    /// <summary>
    /// The method's own T shadows the class's T, so the result's type follows the argument rather
    /// than the enclosing class.
    /// </summary>
    public static ApiResult<T> ResponseSuccess<T>(T value) =>
        new(ResultStatus.Ok)
        {
            Value = value
        };
    /// <summary>
    /// The name the claim repository's SQL listing gives ResponseSuccess.
    /// </summary>
    public static ApiResult<T> Success(T value) => ResponseSuccess(value);
    public static ApiResult<T> ResponseSuccess<T>(T value, string successMessage) =>
        new(ResultStatus.Ok)
        {
            Value = value,
            Message = successMessage
        };
    public static ApiResult ResponseCreated() => new(ResultStatus.Created);
    public static ApiResult ResponseCreated(string message) =>
        new(ResultStatus.Created)
        {
            Message = message
        };
    public static ApiResult<T> ResponseCreated<T>(T value) =>
        new(ResultStatus.Created)
        {
            Value = value
        };

    /// <summary>
    /// The only factory that fills Location; every other result leaves it empty.
    /// </summary>
    public static ApiResult<T> ResponseCreated(T value, string location) =>
        new(ResultStatus.Created)
        {
            Value = value,
            Location = location
        };

    public static ApiResult ResponseAccepted() => new(ResultStatus.Accepted);
    public static ApiResult ResponseAccepted(string message) =>
        new(ResultStatus.Accepted)
        {
            Message = message
        };
    public static ApiResult ResponseNoContent() => new(ResultStatus.NoContent);

    #endregion

    #region 3xx - Redirection. The client must take additional action to complete the request

    public static ApiResult ResponseFound() => new(ResultStatus.Found);

    public static ApiResult ResponseFound(string message) =>
        new(ResultStatus.Found) { Message = message };

    public static ApiResult ResponseNotModified() => new(ResultStatus.NotModified);

    public static ApiResult ResponseNotModified(string message) =>
        new(ResultStatus.NotModified) { Message = message };
    #endregion

    #region 4xx - Client Error. The request contains incorrect syntax or cannot be fulfilled

    public static ApiResult ResponseBadRequest() => new(ResultStatus.BadRequest);

    public static ApiResult ResponseBadRequest(string message) =>
        new(ResultStatus.BadRequest) { Message = message };

    /// <summary>
    /// Takes its failures from ErrorList.ErrorMessages and leaves Message empty.
    /// </summary>
    public static ApiResult ResponseBadRequest(ErrorList error) =>
        new(ResultStatus.BadRequest) { Errors = error.ErrorMessages };

    public static ApiResult ResponseUnauthorized() => new(ResultStatus.Unauthorized);

    public static ApiResult ResponseUnauthorized(string errorMessage) =>
        new(ResultStatus.Unauthorized) { Message = errorMessage };
    
    public static ApiResult ResponsePaymentRequired() => new(ResultStatus.PaymentRequired);

    public static ApiResult ResponsePaymentRequired(string errorMessage) =>
        new(ResultStatus.PaymentRequired) { Message = errorMessage };

    public static ApiResult ResponseForbidden() => new(ResultStatus.Forbidden);

    public static ApiResult ResponseForbidden(string errorMessage) =>
        new(ResultStatus.Forbidden) { Message = errorMessage };
    public static ApiResult ResponseNotFound() => new(ResultStatus.NotFound);

    public static ApiResult ResponseNotFound(string errorMessage) =>
        new(ResultStatus.NotFound) { Message = errorMessage };

    public static ApiResult ResponseConflict() => new(ResultStatus.Conflict);

    public static ApiResult ResponseConflict(string message) =>
        new(ResultStatus.Conflict) { Message = message };

    /// <summary>
    /// Carries a value and message even though Conflict makes IsSuccess false.
    /// </summary>
    public static ApiResult<T> ResponseConflict<T>(T value, string successMessage) =>
        new(ResultStatus.Conflict)
        {
            Value = value,
            Message = successMessage
        };

    public static ApiResult ResponseGone() => new(ResultStatus.Gone);

    public static ApiResult ResponseGone(string message) =>
        new(ResultStatus.Gone) { Message = message };

    public static ApiResult ResponseLocked() => new(ResultStatus.Locked);

    public static ApiResult ResponseLocked(string message) =>
        new(ResultStatus.Locked) { Message = message };

    #endregion

    #region 5xx - Server Error. The server failed to fulfill a valid request

    public static ApiResult ResponseServerError() => new(ResultStatus.InternalServerError);
    public static ApiResult ResponseServerError(string errorMessage) =>
        new ApiResult(ResultStatus.InternalServerError)
        {
            Message = errorMessage
        };

    #endregion
}
