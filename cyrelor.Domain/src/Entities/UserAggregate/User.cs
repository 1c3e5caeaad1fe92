/*
 * Models a user account: profile fields, email and username value objects, issued tokens,
 * settings, role and related collections. It also tracks login failures and locking.
 * IncrementFailures counts failures, and when the count reaches the limit it sets LockExpiresAt.
 * IsBlocked then reports true until that time passes, and while blocked no further failures are
 * counted. ResetFailedAttempt clears only the counter; ResetLockStatus clears both the counter and
 * the lock. Tokens are kept in a private list and added only through AddToken.
 */
using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.ValueObjects;
using cyrelor.Shared.Abstractions;
using UserStatus = cyrelor.Shared.Enums.User.UserStatus;

namespace cyrelor.Domain.Entities.UserAggregate;

public class User : BaseEntity, IAggregateRoot
{
    private readonly List<Token> _tokens = [];
    public string FullName { get; set; } = "";
    public string HashedPassword { get; set; } = "";
    public string ProfileImage { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string Organization { get; set; } = string.Empty;
    public string PhoneNo { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;

    // Navigation properties
    public virtual ICollection<UserAppModule> UserAppModules { get; set; } = new List<UserAppModule>();
    public virtual ICollection<UserPayerType> UserPayerTypes { get; set; } = new List<UserPayerType>();
    public virtual ICollection<ClaimAssignment> ClaimAssignments { get; set; } = new List<ClaimAssignment>();
    public virtual ICollection<UserLeaves> UserLeaves { get; set; } = new List<UserLeaves>();

    /// <summary>
    /// The username is built from the full name with spaces removed and then trimmed and lowercased
    /// by Username, so "Full Name" becomes "fullname".
    /// </summary>
    public User(string fullName, Email email, string hashedPassword, string organization, string CountryCode, string phoneNo)
    {
        FullName = fullName;
        Email = email;
        HashedPassword = hashedPassword;
        Organization = organization;
        this.CountryCode = CountryCode;
        PhoneNo = phoneNo;
        SetUsername(fullName.Replace(" ", ""));
    }

    public User() { }

    public Email Email { get; set; }
    public ValueObjects.Username Username { get; set; }
    public DateTime? EmailVerifiedAt { get; set; }
    public DateTime? LastAccessAt { get; set; }
    public DateTime? LockExpiresAt { get; set; }
    public int AccessFailuresCount { get; set; }
    /// <summary>
    /// A read-only view over the private token list, so tokens can only be added through AddToken.
    /// </summary>
    public IReadOnlyList<Token> Tokens => _tokens.AsReadOnly();

    /// <summary>
    /// Appends with no duplicate or validity check.
    /// </summary>
    public void AddToken(Token token) => _tokens.Add(token);

    public void SetLastAccess(DateTime lastAccessDate) => LastAccessAt = lastAccessDate;

    public void SetEmailVerifiedAt(DateTime emailVerifiedAt) => EmailVerifiedAt = emailVerifiedAt;

    public void SetHashedPassword(string hashedPassword) => HashedPassword = hashedPassword;

    /// <summary>
    /// Wraps the string in a new Email value object instead of changing the existing one.
    /// </summary>
    public void SetEmail(string email) => Email = new(email);

    public void SetProfileImage(string imageUrl) => ProfileImage = imageUrl;

    public void SetUsername(string username) => Username = new(username);

    public void SetFullName(string fullName) => FullName = fullName;

    public void SetOrganization(string organization) => Organization = organization;

    public void SetPhohneNo(string phoneno) => PhoneNo = phoneno;

    public void SetDesignation(string designation) => Designation = designation;

    /// <summary>
    /// Replaces the whole Setting navigation; the individual fields are changed through Setting's
    /// own setters.
    /// </summary>
    public void SetSettings(Setting setting) => Setting = setting;

    /// <summary>
    /// When LockExpiresAt is null the comparison is false, so a user who was never locked is not
    /// blocked.
    /// </summary>
    public bool IsBlocked(IDateTimeService dateTimeService) =>
        LockExpiresAt > dateTimeService.Now;

    public bool IsActive() => Status == UserStatus.Active;

    /// <summary>
    /// Leaves LockExpiresAt unchanged, so an active lock stays in force.
    /// </summary>
    public void ResetFailedAttempt() => AccessFailuresCount = 0;

    public void ResetLockStatus()
    {
        AccessFailuresCount = 0;
        LockExpiresAt = null;
    }

    /// <summary>
    /// With numberAttempts 3 and a 15-minute span, the first two failures raise the count to 1 and
    /// then 2. The third failure makes it 3, which resets the count to 0 and locks the user until
    /// now plus 15 minutes. Calls during the lock return early without counting. If numberAttempts
    /// is 0 or negative, the count never equals it, so no lock is set.
    /// </summary>
    public void IncrementFailures(
        IDateTimeService dateTimeService,
        int numberAttempts,
        TimeSpan lockedTimeSpan
    )
    {
        if (IsBlocked(dateTimeService))
            return;

        AccessFailuresCount++;

        if (AccessFailuresCount != numberAttempts)
            return;

        AccessFailuresCount = 0;
        LockExpiresAt = dateTimeService.Now.Add(lockedTimeSpan);
    }

    /// <summary>
    /// The status enum is stored as text in a varchar(100) column.
    /// </summary>
    [Column(TypeName = "varchar(100)")]
    public UserStatus Status { get; set; }

    public Setting Setting { get; set; }

    [ForeignKey("Role")]
    public Guid? RoleId { get; set; }

    public Role Role { get; set; }


    public ICollection<Role> CreatedRoles { get; set; }
    public ICollection<UserTeam> UserTeams { get; set; }
    public ICollection<Team> CreatedTeams { get; set; }
}
