/*
 * Marks entities that carry a settable IsDeleted flag.
 */
namespace cyrelor.Domain.Interfaces
{
    public interface ISoftDelete
    {
        bool IsDeleted { get; set; }
    }
}
