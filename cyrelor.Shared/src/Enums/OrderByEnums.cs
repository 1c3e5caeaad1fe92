using System.ComponentModel;

namespace cyrelor.Shared.Enums;

/// <summary>
/// Each member's Description holds the column or alias used to sort that list, and must match the
/// alias in the query that consumes it.
/// </summary>
public class OrderByEnums
{
    /// <summary>
    /// Enum for claims related actionablestep in orderby.
    /// </summary>
    public enum ActionableStepOrderBy
    {
        /// <summary>
        /// NoSort has no Description and means leave the query order unchanged.
        /// </summary>
        NoSort,
        [Description("actionableStep.stepName")]
        StepName,
        [Description("createdByName")]
        CreatedByName,
        [Description("actionableStep.createdAt")]
        CreatedAt,
        None = NoSort,
        CreatedBy = CreatedByName
    }
    /// <summary>
    /// Enum for claims related appeal scripts in orderby.
    /// </summary>
    public enum AppealScriptsOrderBy
    {
        NoSort,
        [Description("scriptName")]
        ScriptName,
        [Description("scriptContent")]
        ScriptContent,
        [Description("createdAt")]
        CreatedAt,
        None = NoSort
    }
    /// <summary>
    /// Enum for Ar-m-er-reporting-claims in orderby.
    /// </summary>
    public enum ClaimsOrderBy
    {
        /// <summary>
        /// Keys use the c alias of the claims query, except AssignedMember and ClaimStatus, which
        /// use joined sources.
        /// </summary>
        NoSort,
        [Description("c.practicename")]
        PracticeName,
        [Description("c.sent_back")]
        IsSentBack,
        [Description("c.renderingprovider")]
        RenderingProvider,
        [Description("c.patientname")]
        PatientName,
        [Description("c.responsiblepayer")]
        ResponsiblePayer,
        [Description("c.dos")]
        DateOfService,
        [Description("c.chargeid")]
        ChargeId,
        [Description("c.createdat")]
        CreatedDate,
        [Description("c.agingbucket")]
        AgingBucket,
        [Description("c.chargeamount")]
        ChargeAmount,
        [Description("c.mer")]
        Mer,
        [Description("c.totalpayment")]
        TotalPayment,
        [Description("c.insurancebalance")]
        InsuranceBalance,
        [Description("c.payertype")]
        PayerType,
        /// <summary>
        /// Refers to a joined user's name rather than a claims column, so that join must exist in
        /// the query.
        /// </summary>
        [Description("claimAssignedToUser.fullName")]
        AssignedMember,
        /// <summary>
        /// Claim status comes from the csuh alias, not the claims table.
        /// </summary>
        [Description("csuh.status")]
        ClaimStatus,
        [Description("c.reason_in_ar")]
        ReasonInAR,
        [Description("c.createdby")]
        CreatedBy,
        [Description("c.updatedby")]
        UpdatedBy,
        [Description("c.createdAt")]
        CreatedAt,
        [Description("c.updatedAt")]
        UpdatedAt,
        [Description("c.id")]
        Id,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        None = NoSort,
        MER = Mer,
        MedicalExpenseRatio = Mer,
        ChargeID = ChargeId,
        ChargesId = ChargeId,
        ClaimConfigurationStatus = ClaimStatus,
        ClaimConfigurationReason = ReasonInAR
    }
    /// <summary>
    /// Enum for Fee Schedule in orderby.
    /// </summary>
    public enum FeeScheduleOrderBy
    {
        NoSort,
        [Description("AFS.Name")]
        Name,
        [Description("AFS.CreatedAt")]
        CreationDateTime,
        Default = NoSort
    }
    /// <summary>
    /// Enum for  All users in orderby.
    /// </summary>
    public enum GetAllUsersOrderBy
    {
        NoSort,
        [Description("u.username")]
        UserName,
        [Description("amb.Name")]
        AssignedModules,
        [Description("ur.Name")]
        Role,
        [Description("d.Name")]
        Designation,
        None = NoSort,
        RoleName = AssignedModules,
        Desigination = Designation,
    }
    /// <summary>
    /// Enum for  claim documents in orderby.
    /// </summary>
    public enum GetClaimDocumentsOrderBy
    {
        NoSort,
        [Description("cd.filename")]
        FileName,
        [Description("u.fullname")]
        CreatedByName,
        [Description("cd.CreatedAt")]
        CreatedAtDateOnlyFormatted,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        Nothing = NoSort,
        GetClaimDocumentFileName = FileName,
        GetClaimDocumentCreatedAt = CreatedAtDateOnlyFormatted,
        GetClaimDocumentCreatedBy = CreatedByName
    }
    /// <summary>
    /// Enum for claim history in orderby.
    /// </summary>
    public enum GetClaimHistoryOrderBy
    {
        NoSort,
        [Description("ihc.filename")]
        FileName,
        [Description("u.fullname")]
        ImportedBy,
        [Description("ihc.createdat")]
        ImportedAt,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        None = NoSort,
        ImportedFileName = FileName
    }
    /// <summary>
    /// Enum for  GetClaimStatus in orderby.
    /// </summary>
    public enum GetClaimStatusOrderBy
    {
        NoSort,
        /// <summary>
        /// Unlike the other members, this key has no table alias.
        /// </summary>
        [Description("AR_Claim_Status")]
        Status,
        [Description("ARCS.CreatedAt")]
        CreatedAtDateOnlyFormatted,
        [Description("u.fullname")]
        CreatedByName,
        [Description("ARCS.isactive")]
        IsActive,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        Name = Status,
        Date = CreatedAtDateOnlyFormatted,
        CreatedBy = CreatedByName
    }
    /// <summary>
    /// Enum for claim history in orderby.
    /// </summary>
    public enum GetMerClaimHistoryOrderBy
    {
        NoSort,
        [Description("m.filename")]
        FileName,
        [Description("u.fullname")]
        ImportedBy,
        [Description("m.createdat")]
        ImportedAt,
    }
    /// <summary>
    /// Enum for claims related to MER in orderby.
    /// </summary>
    public enum GetMerClaimsOrderBy
    {
        /// <summary>
        /// Keys use the m alias of the MER claims query.
        /// </summary>
        NoSort,
        [Description("m.chargeid")]
        ChargeId,
        [Description("m.practicename")]
        PracticeName,
        [Description("m.renderingprovider")]
        RenderingProvider,
        [Description("m.patientname")]
        PatientName,
        [Description("m.responsiblepayer")]
        ResponsiblePayer,
        [Description("m.dos")]
        DateOfService,
        [Description("m.createdat")]
        CreatedAt,
        [Description("m.agingbucket")]
        AgingBucket,
        [Description("m.chargeamount")]
        ChargeAmount,
        [Description("m.mer")]
        Mer,
        [Description("m.totalpayment")]
        TotalPayment,
        [Description("m.insurancebalance")]
        InsuranceBalance,
        [Description("m.payertype")]
        PayerType,
        [Description("m.servicetype")]
        ServiceType,
        [Description("m.status")]
        Status,
    }
    /// <summary>
    /// Enum for  GetMerFeeRules in orderby.
    /// </summary>
    public enum GetMerFeeRulesOrderBy
    {
        NoSort,
        [Description("afs.Name")]
        FeeScheduleName,
        [Description("afr.CreatedAt")]
        CreatedAt,
        [Description("u.fullname")]
        CreatedByName,
        [Description("afr.isactive")]
        IsActive,
        None = NoSort,
        Name = FeeScheduleName,
        Date = CreatedAt,
        CreatedBy = CreatedByName
    }
    /// <summary>
    /// Enum for  GetModifier in orderby.
    /// </summary>
    public enum GetModifiersOrderBy
    {
        NoSort,
        [Description("M.modifier")]
        ModifierName,
        [Description("M.isactive")]
        IsActive,
        None = NoSort
    }
    /// <summary>
    /// Enum for  GetPayerType in orderby.
    /// </summary>
    public enum GetPayerTypeTemplateOrderBy
    {
        NoSort,
        [Description("pt.payer_type")]
        PayerType,
        /// <summary>
        /// Sorts on a computed count alias, so the query must select it under this name.
        /// </summary>
        [Description("templateCount")]
        NumberOfTemplates,
        NoParameter = NoSort,
        TemplateName = PayerType
    }
    /// <summary>
    /// Enum for  GetReason in orderby.
    /// </summary>
    public enum GetReasonOrderBy
    {
        NoSort,
        [Description("rs.reason")]
        Reason,
        [Description("rs.CreatedAt")]
        CreatedAtDateOnlyFormatted,
        [Description("u.fullname")]
        CreatedByName,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        Name = Reason,
        CreateAt = CreatedAtDateOnlyFormatted,
        CreateBy = CreatedByName
    }
    /// <summary>
    /// Enum for  GetResolutiveStep in orderby.
    /// </summary>
    public enum GetResolutiveStepOrderBy
    {
        NoSort,
        [Description("rs.step")]
        Step,
        [Description("rs.CreatedAt")]
        CreatedAtDateOnlyFormatted,
        [Description("u.fullname")]
        CreatedByName,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        Date = CreatedAtDateOnlyFormatted,
        By = CreatedByName
    }
    /// <summary>
    /// Enum for  GetWorkLoadManagement in orderby.
    /// </summary>
    public enum GetWorkLoadManagementOrderBy
    {
        NoSort,
        [Description("arwlm.WorkLoadName")]
        WorkLoadName,
        [Description("arwlm.CreatedAt")]
        CreatedAt,
        [Description("u.fullname")]
        CreatedBy,
        None = NoSort,
        Name = WorkLoadName,
        FilterDay = CreatedAt
    }
    /// <summary>
    /// Enum for Payer types in orderby.
    /// </summary>
    public enum PayerTypeOrderBy
    {
        NoSort,
        [Description("ipt.payer_type")]
        PayerType,
        [Description("u.fullname")]
        CreatedByName,
        /// <summary>
        /// The CreatedAtDateOnlyFormatted member sorts by a time-only alias, so its order follows
        /// that alias.
        /// </summary>
        [Description("createdAtTimeOnlyFormatted")]
        CreatedAtDateOnlyFormatted,
        /// <summary>
        /// Other names ClaimService gives these orders.
        /// </summary>
        Default = NoSort,
        Creator = CreatedByName,
        CreationDate = CreatedAtDateOnlyFormatted
    }
    /// <summary>
    /// Enum for Per Day Capacity in orderby.
    /// </summary>
    public enum PerDayCapacityOrderBy
    {
        NoSort,
        [Description("arpdc.capacity")]
        Capacity,
        [Description("arpdc.capacityname")]
        CapacityName,
        [Description("ar.Name")]
        RoleName,
        [Description("amb.Name")]
        AppModuleName,
        [Description("arpdc.createdat")]
        CreatedAt,
        [Description("u.fullname")]
        CreatedByName,
        [Description("arpdc.isactive")]
        IsActive
    }
    /// <summary>
    /// Enum for Segregation rules in orderby.
    /// </summary>
    public enum SegregationRulesOrderBy
    {
        NoSort,
        [Description("ipt.segregation_rule")]
        Rule,
        [Description("u.fullname")]
        CreatedByUserName,
        /// <summary>
        /// As in PayerTypeOrderBy, the date-only member sorts by the time-only alias.
        /// </summary>
        [Description("createdAtTimeOnlyFormatted")]
        CreatedAtDateOnlyFormatted,
        [Description("createdAt")]
        LastCreated,
        /// <summary>
        /// Other names the claim repository gives these orders.
        /// </summary>
        CreatedAt = LastCreated,
        Id = Rule,
        CreatedBy = CreatedByUserName
    }
}
