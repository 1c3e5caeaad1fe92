/*
 * Drives the arbitration/litigation template service and the claim follow-up services end to end
 * inside one signed-in tenant's scope. The first test adds a template with fields and finds it by
 * name and by creation day. It then edits its fields, switches it active and deletes it. The
 * second test builds a template and uploads PDF documents. It creates follow-ups for a new claim
 * and for an existing one, then edits, lists, filters, packages and deletes them, checking claim,
 * assignment and package state in the database along the way.
 */
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces.Arbitration;
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Application.Requests.Arbitration;
using cyrelor.Application.Requests.Arbitration.ArbitrationLitigationTemplate;
using cyrelor.Application.Responses.Arbitration;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using static cyrelor.Tests.AppealTests;
using static cyrelor.Tests.OutsideServicesTests;

namespace cyrelor.Tests;

/// <summary>Arbitration/litigation templates and the claim follow-ups made with them.</summary>
[Collection("program")]
public class ClaimFollowUpTests(ProgramFixture program)
{
    [Fact]
    public async Task Arbitration_templates_are_added_with_upload_fields_changed_listed_switched_and_deleted()
    {
        // The Single and Empty checks below rely on this tenant holding no templates or follow-ups
        // other than the ones this test makes.
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var sp = scope.ServiceProvider;
        var templates = sp.GetRequiredService<IALTemplateService>();
        // The template is tied to the payer type that PayerType returns for the "Arbitration"
        // value of the arbitration and litigation module.
        var payerType = PayerType(sp, Module(sp, "MVA Arbitration & Litigation"), "Arbitration");
        // Created inactive with two fields, one of them required; the read-back below confirms
        // IsActive stayed false.
        Assert.True((await templates.AddALTemplate(new CreateALTemplateRequest
            { TemplateName = "Demand", IsActive = false, PayerTypeId = payerType, Fields = [new() { FieldName = "Bill", IsRequired = true }, new() { FieldName = "Notes" }] })).IsSuccess);
        // A partial name ("Dem") is enough to find the template by name.
        var page = await templates.GetALTemplatesByFilter(new() { FilterBy = ALTemplateSearchOptions.TemplateName, SearchTerm = "Dem" });
        var id = ((List<ALTemplateResponse>)page.Value.Data).Single().id;
        // The creation-day filter is given today's date in the current culture's short date
        // pattern, so this passes only if the service reads that format.
        var byDay = await templates.GetALTemplatesByFilter(new() { FilterBy = ALTemplateSearchOptions.CreatedAt, SearchTerm = DateTime.Today.ToShortDateString() });
        Assert.Equal(id, ((List<ALTemplateResponse>)byDay.Value.Data).Single().id);

        var created = (await templates.GetALTemplateById(id)).Value;
        Assert.False(created.IsActive);
        // The id of the existing field is kept so the update below renames that field instead of
        // adding another.
        var bill = created.Fields.Single(f => f.FieldName == "Bill").Id;
        // Bill is sent by id under a new name, and a field without an id is added. Notes is left
        // out, and the check below shows it survives, so fields missing from an update are not
        // removed. IsActive is not part of this request; the status is switched by its own call.
        Assert.True((await templates.UpdateALTemplate(new UpdateALTemplateRequest
            { Id = id, TemplateName = "Demand letter", Fields = [new() { Id = bill, FieldName = "Itemized bill" }, new() { FieldName = "Proof of service" }] })).IsSuccess);
        Assert.True((await templates.UpdateALTemplateStatus(id, true)).IsSuccess);
        var template = (await templates.GetALTemplateById(id)).Value;
        Assert.Equal(("Demand letter", true), (template.TemplateName, template.IsActive));
        // Order() sorts the names so the check does not depend on the order the fields come back
        // in.
        Assert.Equal(["Itemized bill", "Notes", "Proof of service"], template.Fields.Select(f => f.FieldName).Order());
        // The dropdown lists the single template under its new name.
        Assert.Equal("Demand letter", (await templates.GetALTemplatesForDDL()).Value.Single().Value);

        Assert.True((await templates.DeleteALTemplate(id)).IsSuccess);
        Assert.Empty((await templates.GetALTemplatesForDDL()).Value);
    }

    [Fact]
    public async Task Claim_follow_ups_are_made_for_a_new_and_an_existing_claim_changed_listed_packaged_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var sp = scope.ServiceProvider;
        var module = Module(sp, "MVA Arbitration & Litigation");
        var templates = sp.GetRequiredService<IALTemplateService>();
        var payerType = PayerType(sp, module, "Arbitration");
        // The result of AddALTemplate is not used; the template id is read back from the dropdown
        // instead.
        await templates.AddALTemplate(new CreateALTemplateRequest { TemplateName = "Demand", PayerTypeId = payerType, Fields = [new() { FieldName = "Bill" }] });
        var templateId = (await templates.GetALTemplatesForDDL()).Value.Single().Id;
        var documents = sp.GetRequiredService<IClaimFollowUpDocumentService>();
        // Uploads a one-page PDF whose text is the given string. The response carries the
        // UploadFilePath that the update further down reuses.
        async Task<CreateClaimFollowUpDocumentResponse> Document(string text) => (await documents.UploadClaimFollowUpDocument(new CreateClaimFollowUpDocumentRequest
            { DocumentName = text, FileName = "doc.pdf", DocumentFile = Upload("doc.pdf", "application/pdf", Pdf(text)) })).Value;
        var followUps = sp.GetRequiredService<IClaimFollowUpService>();
        // The user returned here must end up as the only assignee of the claim the first follow-up
        // creates.
        var biller = await Biller(sp, Module(sp, "ClaimFollowUps Processing"), payerType);
        var db = sp.GetRequiredService<DatabaseContext>();
        // The practice name begins with "Oak", so the practice filter later finds both follow-ups,
        // which share this claim.
        CreateClaimForAppealRequest Claim(string patient) => new() { PatientName = patient, PracticeName = "OakClinic", PayerType = "Arbitration", DateOfService = new DateTime(2026, 1, 5) };

        // No ClaimId is given, so the service creates the claim from ClaimToCreate together with
        // the follow-up.
        var first = (await followUps.CreateNewClaimFollowUp(new CreateClaimFollowUpRequest
            { ALTemplateId = templateId, ClaimFollowUpDocuments = [await Document("Itemized bill")], ClaimToCreate = Claim("JaneRoe") })).Value;
        // The created claim is placed in the ClaimFollowUps Processing module, not in the
        // arbitration module of the template.
        Assert.Equal(Module(sp, "ClaimFollowUps Processing"), first.Claim.AppModuleId);
        // The confirmation number carries the payer type's name after a fixed prefix.
        Assert.StartsWith("CONF-Arbitration-", first.ConfirmationNumber);
        // This reuses the first follow-up's ClaimId and sends no ClaimToCreate, so it attaches to
        // the existing claim.
        var second = (await followUps.CreateNewClaimFollowUp(new CreateClaimFollowUpRequest
            { ClaimId = first.ClaimId, ALTemplateId = templateId, ClaimFollowUpDocuments = [await Document("Demand letter")] })).Value;
        // The new claim was assigned as an imported one is, once: the follow-up on it made no claim.
        Assert.Equal(biller, db.ClaimAssignments.Single(a => a.ClaimId == first.ClaimId).AssignedUserId);
        // A follow-up with no documents is refused with BadRequest, even on an existing claim.
        Assert.Equal(ResultStatus.BadRequest, (await followUps.CreateNewClaimFollowUp(new CreateClaimFollowUpRequest { ClaimId = first.ClaimId, ALTemplateId = templateId })).Status);
        // A refused follow-up leaves no claim behind.
        Assert.Equal(ResultStatus.BadRequest, (await followUps.CreateNewClaimFollowUp(new CreateClaimFollowUpRequest { ALTemplateId = templateId, ClaimToCreate = Claim("Nobody") })).Status);
        // Checked on the context directly: the test fails if the refusal comes after the claim was
        // saved.
        Assert.False(db.Claims.Any(c => c.PatientName == "Nobody"));
        // The second follow-up holds one one-page document at this point, so its package has a
        // single page.
        Assert.Single(await PdfPages((await followUps.DownloadClaimFollowUpPackage(second.Id)).Value));

        // The new document is passed by the UploadFilePath of a fresh upload. The count of 2 below
        // shows it is added next to the existing document rather than replacing it.
        Assert.True((await followUps.UpdateClaimFollowUp(new UpdateClaimFollowUpRequest
        {
            Id = second.Id, ALTemplateId = templateId,
            ClaimFollowUpDocuments = [new() { DocumentName = "Proof", FileName = "proof.pdf", UploadFilePath = (await Document("Proof of service")).UploadFilePath }]
        })).IsSuccess);
        var got = (await followUps.GetClaimFollowUpById(second.Id)).Value;
        Assert.Equal(("JaneRoe", first.ClaimId, templateId, 2), (got.Claim!.PatientName, got.ClaimId, got.ALTemplateId, got.ClaimFollowUpDocuments.Count));
        Assert.Equal(2, (await followUps.GetAllClaimFollowUps()).Value.Count);
        // The search shows when each follow-up was made.
        var found = (List<ClaimFollowUpResponse>)(await followUps.GetClaimFollowUpsByFilter(new() { FilterBy = ClaimFollowUpSearchOptions.Practice, SearchTerm = "Oak" })).Value.Data;
        Assert.Equal(2, found.Count);
        // Each search row's CreatedAt must equal the stored entity's value, read back through
        // Find.
        Assert.All(found, f => Assert.Equal(db.ClaimFollowUps.Find(f.Id)!.CreatedAt, f.CreatedAt));
        // Both follow-ups match by creation day (made today) and by date of service (same claim);
        // dates are passed in the short date format.
        foreach (var (by, day) in new[] { (ClaimFollowUpSearchOptions.DateCreated, DateTime.Today), (ClaimFollowUpSearchOptions.DateOfService, new DateTime(2026, 1, 5)) })
            Assert.Equal(2, (await followUps.GetClaimFollowUpsByFilter(new() { FilterBy = by, SearchTerm = day.ToShortDateString() })).Value.TotalCount);
        // The payer-type dropdown for the arbitration module holds only the Arbitration value.
        Assert.Equal("Arbitration", (await followUps.GetPayerTypesForDDL(module)).Value.Single().Value);

        // The package now spans two pages, one per document, each carrying its document's text.
        var package = await PdfPages((await followUps.DownloadClaimFollowUpPackage(second.Id)).Value);
        Assert.Equal(2, package.Count);
        Assert.Contains("Demand letter", string.Join(" ", package));
        Assert.Contains("Proof of service", string.Join(" ", package));

        // Deleting the first follow-up leaves the second, which shares its claim, in place.
        Assert.True((await followUps.DeleteClaimFollowUp(first.Id)).IsSuccess);
        Assert.Equal(second.Id, (await followUps.GetAllClaimFollowUps()).Value.Single().Id);
    }
}
