/*
 * Read model of a user: identity, contact details, role, team memberships, status, and assigned
 * modules and payer types, filled through a primary constructor. Core identity fields are
 * get-only, while team list, assignments, contact details and password flag can be replaced after
 * construction. UserTeamVM names each team a user belongs to along with its id.
 */
namespace cyrelor.Application.Responses.User
{
    public class UserResponse(
        Guid id,
        string userName,
        string email,
        string designation,
        string role,
        Guid roleId,
        List<UserTeamVM> userTeams,
        DateTime createdAt,
        int status,
        AssignedModule[]? assignedModules = null,
        AssignedPayerType[]? assignedPayerTypes = null,
        string countryCode = "",
        string phoneNumber = "",
        bool isPasswordSet = false)
    {

        public Guid Id { get; } = id;
        public string UserName { get; } = userName;
        public string Email { get; } = email;
        public string? Designation { get; } = designation;
        public string Role { get; } = role;
        /// <summary>
        /// Exposed as nullable, but always holds the constructor's roleId.
        /// </summary>
        public Guid? RoleID { get; } = roleId;
        public DateTime CreatedAt { get; } = createdAt;
        public List<UserTeamVM> UserTeams { get; set; } = userTeams;
        public int Status { get; } = status;

        /// <summary>
        /// A null or omitted argument becomes an empty array, so readers can iterate without a null
        /// check.
        /// </summary>
        public AssignedModule[] AssignedModules { get; set; } = assignedModules ?? new List<AssignedModule>().ToArray();

        /// <summary>
        /// Same null-to-empty rule as AssignedModules.
        /// </summary>
        public AssignedPayerType[] AssignedPayerTypes { get; set; } = assignedPayerTypes
            ?? new List<AssignedPayerType>().ToArray();

        /// <summary>
        /// Omitted values default to an empty string, not null.
        /// </summary>
        public string CountryCode { get; set; } = countryCode;

        public string PhoneNumber { get; set; } = phoneNumber;

        public bool IsPasswordSet { get; set; } = isPasswordSet;


    }

    public class UserTeamVM
    {
        public string Team { get; set; } = null!;

        public Guid TeamId { get; set; }
    }
}
