/*
 * Input for creating an AL template: a name, a payer type, IsActive defaulting to true, and a list
 * of upload fields that starts empty. Each field has a name and a required flag.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Arbitration.ArbitrationLitigationTemplate;

public class CreateALTemplateRequest
{
    public string TemplateName { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid PayerTypeId { get; set; }

    public ICollection<CreateALTemplateUploadFieldsRequest> Fields { get; set; } = [];
}

public class CreateALTemplateUploadFieldsRequest
{
    public string FieldName { get; set; }
    public bool IsRequired { get; set; }
}
