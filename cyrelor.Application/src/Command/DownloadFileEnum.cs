/*
 * Lists the sample files that can be chosen for download.
 */
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Command
{
    public enum DownloadFileEnum
    {
        ImportClaimSample,
        MER_CalculationFileSample,
        FeeScheduleFileSample
    }
}
