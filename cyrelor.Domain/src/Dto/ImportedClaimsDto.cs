/*
 * Describes one claim import as a response: how many claims it brought in, who imported it, when,
 * and the file's given and stored names.
 */
using cyrelor.Application.Responses;
using System;

namespace cyrelor.Domain.Dto
{
    public class ImportedClaimsDto: BaseResponse
    {
        public Guid Id { get; set; }
        public int ImportedClaims { get; set; }
        public Guid? ImportedByID { get; set; }
        public string? ImportedBy { get; set; }
        /// <summary>
        /// Held as text rather than a DateTime, so its format is whatever the code filling it
        /// chooses.
        /// </summary>
        public string? ImportedAt { get; set; }
        public string Filename { get; set; }
        public string UniqueFileName { get; set; }
    }
}
