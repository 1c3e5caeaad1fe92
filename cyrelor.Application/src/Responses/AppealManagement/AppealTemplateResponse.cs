/*
 * Immutable record describing an appeal template: its file location, its creator, whether it is
 * active, and its usage count.
 */
using System;

namespace cyrelor.Application.Responses.AppealManagement
{
    public record AppealTemplateResponse(
     Guid Id,
     string TemplateName,
     string FileName,
     string FilePath,
     Guid? CreatedById,
     string CreatedByName,
     bool IsActive,
     int usageCount);
}
