/*
 * Wraps several approval-management requests in one list, which is empty by default. The wrapper
 * itself defines no validation of its items.
 */
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Role;

public class CreateApprovalManagementRequestList
{
    public ICollection<CreateApprovalManagementRequest> ApprovalManagementList { get; set; } = new List<CreateApprovalManagementRequest>();
}
