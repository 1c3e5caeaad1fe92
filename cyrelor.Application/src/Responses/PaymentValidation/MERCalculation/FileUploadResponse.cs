/*
 * Reports an uploaded file's given name, the name it was stored under, and a list of claim
 * snapshots for MER calculation.
 */
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using System.Diagnostics.Metrics;

namespace cyrelor.Application.Responses.PaymentValidation.MERCalculation
{
    public class FileUploadResponse
    {
        public string FileName { get; set; } = string.Empty;
        public string UploadedFileName { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public List<ClaimSnapshotForMER> Claims { get; set; }
    }
}
