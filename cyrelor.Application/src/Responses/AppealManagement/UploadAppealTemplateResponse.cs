/*
 * Returns an uploaded appeal template's name, file name, stored path and full URL alongside the
 * BaseResponse fields.
 */
namespace cyrelor.Application.Responses.AppealManagement
{
    public class UploadAppealTemplateResponse : BaseResponse
    {
        public string TemplateName { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string CompleteURL { get; set; }
    }
}
