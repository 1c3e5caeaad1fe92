/*
 * Input for updating an AL template by Id, where each field carries its own Id. Unlike the create
 * input, it has no IsActive or PayerTypeId.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Arbitration.ArbitrationLitigationTemplate;

public class UpdateALTemplateRequest
{
    public Guid Id { get; set; }
    public string TemplateName { get; set; }

    public ICollection<UpdateALTemplateUploadFieldsRequest> Fields { get; set; } = [];
}

public class UpdateALTemplateUploadFieldsRequest
{
    public Guid Id { get; set; }
    public string FieldName { get; set; }
    public bool IsRequired { get; set; }
}
