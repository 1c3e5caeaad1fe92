/*
 * Shapes an appeals listing. DynamicAppeals adds a transferred department to each AppealResponse,
 * DynamicAppealsResponse pairs the list with summary counts and amounts, and TabbedAppealCount
 * describes one tab's label, count and status.
 */
using System.Collections.Generic;

namespace cyrelor.Application.Responses.AppealManagement
{
    public class DynamicAppeals : AppealResponse
    {
        public string TransferredDepartment { get; set; }
    }

    public class DynamicAppealsResponse
    {
        public List<DynamicAppeals> Appeals { get; set; }

        // Calculated metrics (all 0 initially)
        public int TotalAppeals { get; set; }
        public int AssignedAppeals { get; set; }
        public int PendingAppeals { get; set; }
        public int ResolvedAppeals { get; set; }

        public List<TabbedAppealCount> TabbedAppealCount { get; set; }
        public int AppealsByAgingBucket { get; set; }
        public decimal OutstandingARAmount { get; set; }
        public int ResolutionRate { get; set; }
    }

    /// <summary>
    /// Because this is a record, two entries with the same values compare equal.
    /// </summary>
    public record TabbedAppealCount
    {
        public string Name { get; init; }
        public int Count { get; init; }
        public string Status { get; init; }
        public bool IsTabHeader { get; init; }
    }
}
