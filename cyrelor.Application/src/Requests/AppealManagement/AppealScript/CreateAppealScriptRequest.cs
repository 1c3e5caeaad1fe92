/*
 * Input for creating an appeal script. Name and content default to empty strings, so they are not
 * null unless a caller sets them so.
 */
namespace cyrelor.Application.Requests.AppealManagement.AppealScript;

public class CreateAppealScriptRequest
{
    public string ScriptName { get; set; } = string.Empty;
    public string ScriptContent { get; set; } = string.Empty;
}
