/*
 * Input for creating an appeal template: its name, payer type, file name and path, and the
 * placeholders to put in it. PlaceHolders starts as an empty list, so it can be looped over
 * without a null check unless a caller sets it to null.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.AppealManagement.AppealTemplate;

public class CreateAppealTemplateRequest
{
    public string TemplateName { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid PayerTypeId { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public List<CreateAppealTemplatePlaceHolderRequest> PlaceHolders { get; set; } = [];
}

public class CreateAppealTemplatePlaceHolderRequest
{
    public Guid PlaceholderId { get; set; }
    /// <summary>
    /// PageNumber is 1 when not set, and x and y default to 0.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public float x { get; set; }
    public float y { get; set; }
}
