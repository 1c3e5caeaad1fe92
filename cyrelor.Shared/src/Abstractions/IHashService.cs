namespace cyrelor.Shared.Abstractions;

/// <summary>
/// Compare takes the plain text and a stored hash, so hashes need not be reversible.
/// </summary>
public interface IHashService
{
  /// <summary>
  /// Hashes a text.
  /// </summary>
  string Hash(string text);

  /// <summary>
  /// Compares a string to an hashed value.
  /// </summary>
  bool Compare(string text, string hash);
}
