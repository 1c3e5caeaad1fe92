/*
 * Pairs an Id with the IsActive value to set for that record.
 */
using System;

namespace cyrelor.Application.Requests.Admin.WorkloadManagement
{
    public class UpdateAppModuleStatusRequest
    {
        public Guid Id { get; set; }
        public bool IsActive { get; set; }
    }
}
