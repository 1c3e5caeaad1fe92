/*
 * Input for updating an appeal script by Id. Name and content default to empty and IsActive to
 * true, so an object built with only an Id stays active.
 */
using System;

namespace cyrelor.Application.Requests.AppealManagement.AppealScript;

public class UpdateAppealScriptRequest
{
    public Guid Id { get; set; }
    public string ScriptName { get; set; } = string.Empty;
    public string ScriptContent { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
