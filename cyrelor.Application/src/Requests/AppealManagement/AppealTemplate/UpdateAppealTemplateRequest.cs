/*
 * Input for updating an appeal template by Id. It has the same members as the create input, and
 * each placeholder entry adds an Id of its own.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.AppealManagement.AppealTemplate;

public class UpdateAppealTemplateRequest
{
    public Guid Id { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid PayerTypeId { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public List<UpdateTemplatePlaceholderRequest> PlaceHolders { get; set; } = [];
}

/// <summary>
/// Each entry carries both its own Id and the PlaceholderId it refers to. PageNumber defaults to 1,
/// and x and y default to 0.
/// </summary>
public class UpdateTemplatePlaceholderRequest
{
    public Guid Id { get; set; }
    public Guid PlaceholderId { get; set; }
    public int PageNumber { get; set; } = 1;
    public float x { get; set; }
    public float y { get; set; }
}
