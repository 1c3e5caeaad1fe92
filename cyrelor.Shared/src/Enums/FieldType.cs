namespace cyrelor.Shared.Enums
{
  /// <summary>
  /// Text is value 0 and is the default input kind.
  /// </summary>
  public enum FieldType
  {
    Text,
    TextArea,
    Date,
    Checkbox,
    /// <summary>
    /// The name the PDF filling code gives TextArea.
    /// </summary>
    Multiline = TextArea
  }
}
