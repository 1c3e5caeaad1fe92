namespace cyrelor.Shared.Messages;

/// <summary>
/// Marks a response message.
/// </summary>
public interface IResponse
{
}
