/*
 * Describes a patient with a three-part name, birth date, notes and optional status, linked to a
 * client, a payer type, a list of carriers and creating and updating users. Provider, location and
 * service-type references are bare GUIDs with no navigation here. GetFullName and SetName move
 * between the three name fields and a single full-name string.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PatientAggregate;

public class Patient : BaseEntity, IAggregateRoot, ITrackable
{
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }
    public DateTime DateOfBirth { get; set; }
    public string Notes { get; set; }
    /// <summary>
    /// Nullable, so a patient can exist with no status.
    /// </summary>
    public PatientStatusEnum? Status { get; set; }

    public Guid ClientId { get; set; }
    public Client Client { get; set; }

    public Guid PayerTypeId { get; set; }
    public PayerType PayerType { get; set; }

    /// <summary>
    /// These three IDs have no navigation properties in this class.
    /// </summary>
    public Guid ProviderId { get; set; } 
    public Guid LocationId { get; set; }
    public Guid ServiceTypeId { get; set; }


    [ForeignKey("CreatedBy")]
    public Guid CreatedById { get; set; }
    public User CreatedBy { get; set; }
    
    [ForeignKey("UpdatedBy")]
    public Guid UpdatedById { get; set; }
    public User UpdatedBy { get; set; }

    /// <summary>
    /// Starts empty so carriers can be added to a new patient directly.
    /// </summary>
    public List<Carrier> Carriers { get; set; } = new List<Carrier>();
    
    /// <summary>
    /// Joins the three parts with single spaces; an empty MiddleName therefore gives two spaces,
    /// e.g. "Ann", "", "Lee" becomes "Ann  Lee". Null parts print as nothing.
    /// </summary>
    public string GetFullName()
    {
        return $"{FirstName} {MiddleName} {LastName}";
    }


    /// <summary>
    /// Returns false and changes no field when the input is null, empty or only whitespace;
    /// otherwise it always returns true after setting all three name fields.
    /// </summary>
    public bool SetName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return false;

        // Splits only on the space character; repeated spaces produce no empty parts, but tabs
        // stay inside a part.
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (parts.Length)
        {
            case 1:
                FirstName = parts[0];
                MiddleName = string.Empty;
                LastName = string.Empty;
                break;
            // Two words fill first and last name and clear MiddleName, e.g. "Ann Lee" gives "Ann",
            // "", "Lee".
            case 2:
                FirstName = parts[0];
                MiddleName = string.Empty;
                LastName = parts[1];
                break;
            case 3:
                FirstName = parts[0];
                MiddleName = parts[1];
                LastName = parts[2];
                break;
            // Four or more words: the first and last words are kept and everything between them
            // becomes the middle name, e.g. "Mary Ann Jo Smith" gives "Mary", "Ann Jo", "Smith".
            default:
                FirstName = parts[0];
                MiddleName = string.Join(" ", parts.Skip(1).Take(parts.Length - 2));
                LastName = parts[^1];
                break;
        }

        return true;
    }

}
