/*
 * Mutable response describing one appeal document by id, display name, stored file name and link,
 * with creation and optional update time.
 */
using cyrelor.Application.Responses;
using System;

namespace cyrelor.Application.Responses.AppealManagement
{
    public class AppealDocumentResponse : BaseResponse
    {
        public Guid Id { get; set; }
        public string DocumentName { get; set; }
        public string FileName { get; set; }
        public string DocumentLink { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    
    }
}
