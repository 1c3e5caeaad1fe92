/*
 * Mutable step entry built on BaseResponse that holds its text along with creator and updater ids,
 * names and timestamps; the Guid ids other than Id, and both DateTime values, are nullable.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class ResolutiveStepResponse:BaseResponse
    {
        public Guid Id { get; set; }
        public string Step { get; set; }       
        public Guid? CreatedById { get; set; }
        public string CreatedByName { get; set; }      
        public Guid? UpdatedById { get; set; }
        public string UpdatedByName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

    }
}
