/*
 * ValidateAsync is protected, so outside code cannot call it through an IValidate reference.
 */
namespace cyrelor.Shared.Abstractions;

public interface IValidate
{
  protected Task ValidateAsync();
}
