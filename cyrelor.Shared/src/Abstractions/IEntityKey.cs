/*
 * Entity with a read-only Id; out makes TKey covariant, so IEntityKey<string> converts to
 * IEntityKey<object>.
 */
namespace cyrelor.Shared.Abstractions;

public interface IEntityKey<out TKey> : IEntity
{
  TKey Id { get; }
}
