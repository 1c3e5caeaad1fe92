/*
 * Audit timestamps plus separately settable display strings; nothing here derives the strings from
 * CreatedAt or UpdatedAt, so implementers must keep both in step.
 */
namespace cyrelor.Shared.Abstractions;

public interface IAuditableEntity
{
  public DateTime CreatedAt { get; set; }

  /// <summary>
  /// UpdatedAt and its three formatted strings are nullable, while the CreatedAt values are not.
  /// </summary>
  public DateTime? UpdatedAt { get; set; }

  public string CreatedAtFormatted { get; set; }
  public string? UpdatedAtFormatted { get; set; }
  public string CreatedAtTimeOnlyFormatted { get; set; }
  public string CreatedAtDateOnlyFormatted { get; set; }
  public string? UpdatedAtTimeOnlyFormatted { get; set; }
  public string? UpdatedAtDateOnlyFormatted { get; set; }
}
