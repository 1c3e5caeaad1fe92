/*
 * An image record with a display order, a featured flag and a path capped at 4000 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Domain.Entities.ImageAggregate;
public class Image : BaseEntity
{
    [Required]
    public int Index { get; set; }

    [Required]
    public bool IsFeatured { get; set; }

    [Required]
    [StringLength(4000)]
    public string ImagePath { get; set; } = string.Empty;
}
