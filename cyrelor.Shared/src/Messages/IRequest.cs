namespace cyrelor.Shared.Messages;

/// <summary>
/// Marks a request message.
/// </summary>
public interface IRequest
{
}
