/*
 * Positional record for an appeal script: its id, name, content text, creator and updater ids,
 * timestamps and active flag.
 */
using System;

namespace cyrelor.Application.Responses.AppealManagement
{
    public record AppealScriptResponse(
     Guid Id,
     string ScriptName,
     string ScriptContent,
     Guid? CreatedById,
     string? CreatedByName,
     Guid? UpdatedBy,
     DateTime? CreatedAt,
     DateTime? UpdatedAt,
     bool IsActive
 );
}
