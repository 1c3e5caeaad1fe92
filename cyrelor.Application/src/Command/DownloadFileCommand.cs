/*
 * MediatR request that names which downloadable file to fetch and the app module it belongs to.
 */
using MediatR;
using cyrelor.Application.Responses.DownloadFile;
using cyrelor.Shared.Result;
using System;

namespace cyrelor.Application.Command
{
    public class DownloadFileCommand : IRequest<ApiResult<DownloadFileResponse>>
    {
        public DownloadFileEnum FileId { get; set; }
        public Guid AppModuleId { get; set; }
    }
}
