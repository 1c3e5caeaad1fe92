/*
 * Mutable response carrying an appeal's accident date, MVANumber, policy number, attorney details,
 * linked script and timestamps, on top of BaseResponse.
 */
using System;

namespace cyrelor.Application.Responses.AppealManagement
{
    public class AppealDetailsResponse : BaseResponse
    {
        public DateTime DateOfAccident { get; set; }
        public string MVANumber { get; set; }
        public string PolicyNumber { get; set; }
        public string AttorneyInformation { get; set; }
        public AppealScriptResponse Script { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
