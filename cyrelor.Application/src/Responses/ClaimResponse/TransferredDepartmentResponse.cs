/*
 * Mutable department entry built on BaseResponse that holds the same audit fields as
 * ResolutiveStepResponse; the creator and updater ids and both timestamps are nullable.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class TransferredDepartmentResponse: BaseResponse
    {
        public Guid Id { get; set; }
        public string Department { get; set; }     
        public Guid? CreatedById { get; set; }
        public string CreatedByName { get; set; }      
        public Guid? UpdatedById { get; set; }
        public string UpdatedByName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
