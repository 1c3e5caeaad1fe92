/*
 * Tests the appeal management services from end to end, each test inside a tenant of its own. Each
 * test signs in a new tenant, opens a scope with its claims, and resolves every service and the
 * DatabaseContext from that one scope, so rows the helpers save are visible to the services under
 * test. The helpers build the fixtures the appeal pages need: a module found by title, a "Payer
 * Type" field value, a one-page PDF template, and a biller whom a workload rule gives that payer
 * type's claims. PayerType must run before Template and Biller, because both take the id it
 * returns.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Interfaces.AppealManagement;
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Application.Requests.AppealManagement.ActionableStep;
using cyrelor.Application.Requests.AppealManagement.AppealDocument;
using cyrelor.Application.Requests.AppealManagement.AppealScript;
using cyrelor.Application.Requests.AppealManagement.AppealTemplate;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using static cyrelor.Tests.OutsideServicesTests;

namespace cyrelor.Tests;

/// <summary>Appeal templates, appeals with their documents, appeal scripts and actionable steps.</summary>
[Collection("program")]
public class AppealTests(ProgramFixture program)
{
    /// <summary>
    /// The initializer sets Headers before ContentType because FormFile keeps its content type in
    /// its headers, and those headers are unset by default. The form field name is always "file".
    /// </summary>
    internal static IFormFile Upload(string name, string type, byte[] content) =>
        new FormFile(new MemoryStream(content), 0, content.Length, "file", name) { Headers = new HeaderDictionary(), ContentType = type };

    internal static Guid Module(IServiceProvider sp, string title)
    {
        // Every new tenant gets its own modules with the same titles, so the lookup needs the
        // tenant filter. Single throws if the title matches none or more than one of the tenant's
        // modules.
        var tenant = sp.GetRequiredService<ITenantProvider>().GetCurrentTenantId();
        return sp.GetRequiredService<DatabaseContext>().AppModules.Single(m => m.Title == title && m.TenantId == tenant).Id;
    }

    /// <summary>A "Payer Type" field value of the module, as the claims pages add one.</summary>
    internal static Guid PayerType(IServiceProvider sp, Guid module, string value)
    {
        // Each call adds a new "Payer Type" field together with its value, so two calls give two
        // fields. Biller later reads this value's FieldId to build its rule condition.
        var db = sp.GetRequiredService<DatabaseContext>();
        var payerType = new ClaimConfigurationRuleFieldValue
        {
            FieldValue = value, ModuleId = module,
            ClaimConfigurationRuleField = new ClaimConfigurationRuleField { FieldName = "Payer Type", ModuleId = module }
        };
        db.Add(payerType);
        // The value's Id is read only after SaveChanges, so the returned id is that of the stored
        // row.
        db.SaveChanges();
        return payerType.Id;
    }

    /// <summary>Uploads a one-page PDF and adds it as a template with @patient_name at (72, 200).</summary>
    internal static async Task<Guid> Template(IServiceProvider sp, Guid payerType, string text)
    {
        var templates = sp.GetRequiredService<IAppealTemplateService>();
        // Pdf comes from OutsideServicesTests through the static using and renders the given text,
        // so tests can later look for that text in the stored file.
        var file = (await templates.UploadAppealTemplateFile(Upload("letter.pdf", "application/pdf", Pdf(text)), text)).Value;
        // Placeholders are per tenant, so the lookup by value finds the copy that belongs to the
        // signed-in tenant.
        var patient = (await templates.GetAllPlaceholders()).Value.Single(p => p.Value == "@patient_name").Id;
        Assert.True((await templates.AddAppealTemplate(new CreateAppealTemplateRequest
        {
            TemplateName = text, PayerTypeId = payerType, FileName = file.FileName, FilePath = file.FilePath,
            PlaceHolders = [new() { PlaceholderId = patient, x = 72, y = 200 }]
        })).IsSuccess);
        // AddAppealTemplate's result is only checked for success, so the new template's id is
        // found by its unique stored file path.
        return sp.GetRequiredService<DatabaseContext>().AppealTemplates.Single(t => t.FilePath == file.FilePath).Id;
    }

    /// <summary>A biller with room for 5 claims a day, whom a workload rule of the module gives the claims of this payer type.</summary>
    internal static async Task<Guid> Biller(IServiceProvider sp, Guid module, Guid payerType)
    {
        var db = sp.GetRequiredService<DatabaseContext>();
        var admin = sp.GetRequiredService<ICurrentUserProvider>().GetCurrentUser().Id;
        // The role is created through the role service so that it gets the module assignment and
        // the capacity of 5. It is then read back through this context, which makes it a tracked
        // entity that NewUser and the rule can point to.
        var created = await sp.GetRequiredService<IRoleService>().CreateRole(new CreateRoleRequest { Name = "Billers", PerDayClaimCapacity = 5, AssignedModuleIds = [module] });
        var role = (await db.Roles.FindAsync(created.Value.Id))!;
        var biller = JobWorld.NewUser("Biller", role);
        var workload = new WorkLoadManagementRule { Role = role, AppModuleId = module, IsActive = true, CreatedByID = admin, RuleName = "Billers" };
        // The condition is "Payer Type Equals this value". Its field id comes from the field that
        // PayerType created with the value.
        workload.WorkLoadManagementRuleDetails.Add(new() { ClaimConfigurationRuleFieldId = db.ClaimConfigurationRuleFieldValues.Single(v => v.Id == payerType).FieldId!.Value,
            ClaimConfigurationRuleFieldValueId = payerType, Operation = "Equals", LogicalOperator = "==", CreatedByID = admin });
        // The biller, the rule and the user's payer type link are saved together in one
        // SaveChangesAsync.
        db.AddRange(biller, workload, new UserPayerType { User = biller, PayerTypeId = payerType });
        await db.SaveChangesAsync();
        return biller.Id;
    }

    [Fact]
    public async Task An_appeal_template_is_uploaded_added_changed_listed_and_filled_from_a_claim()
    {
        // A claim of a different tenant, made first, is used at the end of the test to show that
        // claims outside the signed-in tenant are not read.
        var otherTenantsClaim = (await ClaimTests.MakeTenant(program, "0")).Rows[0].Id;
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var sp = scope.ServiceProvider;
        var templates = sp.GetRequiredService<IAppealTemplateService>();
        var module = Module(sp, "Appeals Processing");
        var payerType = PayerType(sp, module, "Commercial");

        // A plain-text upload is refused as BadRequest before any template exists.
        Assert.Equal(ResultStatus.BadRequest, (await templates.UploadAppealTemplateFile(Upload("letter.txt", "text/plain", "hi"u8.ToArray()), "x")).Status);
        var placeholders = (await templates.GetAllPlaceholders()).Value;
        Assert.Equal(7, placeholders.Count); // the seeded set, copied for the new tenant
        var id = await Template(sp, payerType, "Appeal letter");

        var template = (await templates.GetAppealTemplateById(id)).Value;
        // CompleteURL points at the stored file. Its text still holds the words Pdf rendered into
        // the upload.
        Assert.Contains("Appeal letter", await PdfText(template.CompleteURL));
        // The update both renames the template and replaces its one placeholder with
        // @practice_name at (72, 250).
        Assert.True((await templates.UpdateAppealTemplate(new UpdateAppealTemplateRequest
        {
            Id = id, TemplateName = "Appeal letter 2", PayerTypeId = payerType, FileName = template.FileName, FilePath = template.FilePath,
            PlaceHolders = [new() { PlaceholderId = placeholders.Single(p => p.Value == "@practice_name").Id, x = 72, y = 250 }]
        })).IsSuccess);
        // The template is switched off and then on again, so the filtered listing below sees it as
        // active.
        Assert.True((await templates.UpdateAppealTemplateStatus(id, false)).IsSuccess);
        Assert.False((await templates.GetAppealTemplateById(id)).Value.IsActive);
        Assert.True((await templates.UpdateAppealTemplateStatus(id, true)).IsSuccess);

        // Date filters compare the day, whatever its text.
        var today = DateTime.Today.ToShortDateString();
        // The filter is scoped to this payer type and today's creation date. Single also checks
        // that exactly one template matches.
        var listed = ((List<AppealTemplateResponse>)(await templates.GetAppealTemplatesByFilter(new() { FilterBy = AppealTemplateSearchOptions.CreatedAt, SearchTerm = today }, payerType)).Value.Data).Single();
        Assert.Equal(("Appeal letter 2", true), (listed.TemplateName, listed.IsActive));
        // A payer type id that matches nothing gives NotFound rather than an empty page.
        Assert.Equal(ResultStatus.NotFound, (await templates.GetAppealTemplatesByFilter(new(), Guid.NewGuid())).Status);
        // Commercial counts 1 here: the one template added above, which is still linked after its
        // update.
        var payerTypes = (List<PayerTypeResponseWithTemplateCount>)(await templates.GetFilteredPayerTypes(new() { FilterBy = PayerTypeSearchOptions.CreatedAt, SearchTerm = today }, module, OrderByEnums.GetPayerTypeTemplateOrderBy.NoSort)).Value.Data;
        Assert.Equal(("Commercial", 1), (payerTypes.Single().PayerType, payerTypes.Single().NumberOfTemplates));
        // Sorted before paging: a page of one holds the payer type with the fewest templates.
        PayerType(sp, module, "Auto");
        Assert.Equal("Auto", ((List<PayerTypeResponseWithTemplateCount>)(await templates.GetFilteredPayerTypes(new() { PageSize = 1 }, module, OrderByEnums.GetPayerTypeTemplateOrderBy.NumberOfTemplates, false)).Value.Data).Single().PayerType);

        var appeals = sp.GetRequiredService<IAppealService>();
        // Another tenant's claim (patient Ann) is not found: the template is filled from the claim information given.
        var filled = (await appeals.FetchPreFilledTemplate(id, otherTenantsClaim, new CreateClaimForAppealRequest { PatientName = "JaneRoe", PracticeName = "OakClinic" })).Value;
        // The filled template's TemplateName is passed as the file path to edit, and a text field
        // is drawn at (72, 300) on page 1.
        var replaced = (await appeals.ReplaceAppealFilledTemplate(new UpdateFilledAppealTemplateRequest
        {
            FilePath = filled.TemplateName,
            NewPlaceholders = [new() { PageNumber = 1, x = 72, y = 300, FieldType = FieldType.Text, FieldValue = "Denied" }]
        })).Value;
        // The edited PDF still holds the template's own text and both filled values, besides the
        // newly added "Denied".
        var text = await PdfText(replaced.CompleteURL);
        foreach (var value in new[] { "Appeal letter", "JaneRoe", "OakClinic", "Denied" })
            Assert.Contains(value, text);
    }

    [Fact]
    public async Task Appeals_are_made_for_a_new_and_an_existing_claim_changed_listed_packaged_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var sp = scope.ServiceProvider;
        var module = Module(sp, "Appeals Processing");
        var payerType = PayerType(sp, module, "Commercial");
        var templateId = await Template(sp, payerType, "Appeal letter");
        var scripts = sp.GetRequiredService<IAppealScriptService>();
        // In a fresh tenant this is the only script, so the dropdown holds exactly one entry.
        await scripts.AddAppealScript(new CreateAppealScriptRequest { ScriptName = "Call", ScriptContent = "Ask for review" });
        var scriptId = (await scripts.GetAppealScriptsForDDL()).Value.Single().Id;
        var appeals = sp.GetRequiredService<IAppealService>();
        var documents = sp.GetRequiredService<IAppealDocumentService>();
        // The upload returns the document request that an appeal takes in RequiredDocuments, so it
        // is passed on as it is.
        async Task<CreateAppealDocumentsRequest> Document(string text) => (await documents.UploadAppealDocument(new CreateAppealDocumentRequest
            { DocumentName = text, FileName = "doc.pdf", DocumentFile = Upload("doc.pdf", "application/pdf", Pdf(text)) })).Value;
        // This builds the request shared by the appeals below. Each caller adjusts it to say
        // whether the appeal is on a new claim or an existing one.
        CreateAppealRequest Request(string filled, CreateAppealDocumentsRequest document) => new()
        {
            TemplateId = templateId, FilledTemplateUrl = filled, RequiredDocuments = [document],
            AppealDetails = new() { MVANumber = "4711", PolicyNumber = "P-1", AppealScriptId = scriptId },
            AdditionalInformation = new() { ContactName = "Ann", ContactEmail = "ann@cyrelor.test", ContactPhoneNo = "555", AdditionalNotes = "" }
        };

        // The biller and its rule must exist before the first claim is made, so that the claim can
        // be assigned to the biller, as checked further down.
        var biller = await Biller(sp, module, payerType);
        var db = sp.GetRequiredService<DatabaseContext>();
        // A refused appeal leaves no claim behind.
        Assert.Equal(ResultStatus.BadRequest, (await appeals.CreateNewAppeal(new() { TemplateId = templateId, ClaimToCreate = new() { PatientName = "Nobody", PracticeName = "OakClinic", ProviderName = "Dr Oak", PayerName = "Acme" } })).Status);
        Assert.False(db.Claims.Any(c => c.PatientName == "Nobody"));

        // No rendering provider, payer, policy number or script: stored empty.
        var onNew = Request("", await Document("Denial letter"));
        // With only the accident number given, the rendering provider, payer, policy number and
        // script are left empty, as the comment above states.
        onNew.AppealDetails = new() { MVANumber = "4711" };
        onNew.ClaimToCreate = new() { PatientName = "JaneRoe", PracticeName = "OakClinic", PayerType = "Commercial", DateOfService = new DateTime(2026, 1, 5) };
        var first = (await appeals.CreateNewAppeal(onNew)).Value;
        // The new claim's ClaimID is the accident number read as a number: "4711" gives 4711.
        Assert.Equal((module, 4711), (first.ClaimForAppeal.AppModuleId, first.ClaimForAppeal.ClaimID));
        Assert.StartsWith("CONF-Commercial-", first.ConfirmationNumber);

        // Passing null claim information makes the template fill from the stored claim, which is
        // JaneRoe's.
        var filled = (await appeals.FetchPreFilledTemplate(templateId, first.ClaimForAppealId, null)).Value;
        var onExisting = Request(filled.TemplateName, await Document("Medical record"));
        onExisting.ClaimForAppealId = first.ClaimForAppealId;
        var second = (await appeals.CreateNewAppeal(onExisting)).Value;
        Assert.Contains("JaneRoe", await PdfText(second.TemplateUrl));
        // Only the second appeal names the script, so reading it back shows its name.
        Assert.Equal("Call", (await appeals.GetAppealById(second.Id)).Value.AppealDetails.Script.ScriptName);
        // The new claim was assigned as an imported one is, once: the appeal on it made no claim.
        Assert.Equal(biller, db.ClaimAssignments.Single(a => a.ClaimId == first.ClaimForAppealId).AssignedUserId);
        // The package holds two pages: the filled letter and the one "Medical record" document.
        Assert.Equal(2, (await PdfPages((await appeals.DownloadAppealPackage(second.Id)).Value)).Count);

        // The update sends only a policy number and one new document. The checks below show which
        // fields are cleared and which documents are kept.
        Assert.True((await appeals.UpdateAppeal(new UpdateAppealRequest
        {
            Id = second.Id, TemplateId = templateId, FilledTemplateUrl = filled.TemplateName,
            AppealDetails = new() { PolicyNumber = "P-2" },
            AdditionalInformation = new() { ContactName = "Bob", ContactEmail = "", ContactPhoneNo = "", AdditionalNotes = "" },
            RequiredDocuments = [new() { DocumentName = "EOB", FileName = "eob.pdf", UploadedFilePath = (await Document("EOB")).UploadFilePath }]
        })).IsSuccess);
        var got = (await appeals.GetAppealById(second.Id)).Value;
        // The accident number is stored as "" and the script as null because the update left them
        // out. The document count is 2 because the EOB is added next to the earlier medical record
        // rather than replacing it.
        Assert.Equal(("P-2", "", "Bob", null, 2), (got.AppealDetails.PolicyNumber, got.AppealDetails.MVANumber, got.AdditionalInformation.ContactName, got.AppealDetails.Script, got.RequiredDocuments.Count));

        var steps = sp.GetRequiredService<IActionableStepService>();
        await steps.AddActionableStep(new CreateActionableStepRequest { AppModuleId = module, StepName = "Call payer" });
        var step = (await steps.GetActionableStepsForDDL(module)).Value.Single().Id;
        // A draft may leave out the filled template, documents and contact details. It keeps the
        // actionable step it was given.
        var draft = (await appeals.CreateNewAppeal(new() { ClaimForAppealId = first.ClaimForAppealId, TemplateId = templateId, IsMarkedAsDraft = true, ActionableStepId = step, AppealDetails = new() })).Value;
        Assert.Equal(step, draft.ActionableStepId);

        // Three appeals now exist: the first, the second and the draft.
        Assert.Equal(3, (await appeals.GetAllAppeals()).Value.Count);
        // The listing shows when each appeal was made, and by whom.
        var listed = (List<AppealResponse>)(await appeals.GetAppealsByFilter(new() { FilterBy = AppealSearchOptions.PatientNameKeyWord, SearchTerm = "Jane" })).Value.Data;
        Assert.Equal(3, listed.Count);
        // Each listed row is compared with its stored row, so the listing reports the stored
        // creation time and creator.
        Assert.All(listed, a => Assert.Equal((db.Appeals.Find(a.Id)!.CreatedAt, db.Appeals.Find(a.Id)!.CreatedById), (a.CreatedAt, a.CreatedById)));
        // The date of service is given as yyyy-MM-dd. All three appeals are on the one claim dated
        // 2026-01-05, so all three match.
        Assert.Equal(3, (await appeals.GetAppealsByFilter(new() { FilterBy = AppealSearchOptions.DateOfService, SearchTerm = "2026-01-05" })).Value.TotalCount);
        async Task<DynamicAppealsResponse> Tab(TabbedAppealSearchOptions tab, SearchPageRequest<AppealSearchOptions> request) =>
            (DynamicAppealsResponse)(await appeals.GetFilteredDynamicAppeals(module, payerType, tab, request)).Value.Data;
        var tabs = await Tab(TabbedAppealSearchOptions.AllClaims, new() { FilterBy = AppealSearchOptions.DateCreated, SearchTerm = DateTime.Today.ToShortDateString() });
        // Of the three appeals, two were submitted and the draft is pending submission.
        Assert.Equal((3, 2, 1), (tabs.Appeals.Count, tabs.TabbedAppealCount.Single(t => t.Status == "SubmittedAppeals").Count, tabs.TabbedAppealCount.Single(t => t.Status == "PendingSubmission").Count));
        // The appeals of a claim that is assigned are counted as assigned; once its assignment is deleted, as pending.
        int Count(DynamicAppealsResponse response, string status) => response.TabbedAppealCount.Single(t => t.Status == status).Count;
        Assert.Equal((3, 0), (Count(tabs, "AssignedAppeals"), Count(tabs, "PendingAppeals")));
        var assignment = db.ClaimAssignments.Single(a => a.ClaimId == first.ClaimForAppealId);
        // The soft delete is saved so that the next query sees it. It is undone right after, so
        // the tabs checked later see the claim as assigned again.
        assignment.IsDeleted = true;
        await db.SaveChangesAsync();
        var unassigned = await Tab(TabbedAppealSearchOptions.AllClaims, new());
        Assert.Equal((0, 3), (Count(unassigned, "AssignedAppeals"), Count(unassigned, "PendingAppeals")));
        assignment.IsDeleted = false;
        await db.SaveChangesAsync();
        // Only the draft is pending submission, and no appeal is completed yet.
        Assert.Equal(draft.Id, (await Tab(TabbedAppealSearchOptions.PendingSubmission, new())).Appeals.Single().Id);
        Assert.Empty((await Tab(TabbedAppealSearchOptions.CompletedAppeals, new())).Appeals);
        Assert.Equal("Commercial", (await appeals.GetPayerTypesForDDL(module)).Value.Single().Value);

        // The loop runs twice. The strings only name the passes: the first download builds the
        // merged package, and the second reads the stored merge.
        foreach (var _ in new[] { "merged", "stored merge" })
        {
            var package = await PdfPages((await appeals.DownloadAppealPackage(second.Id)).Value);
            // After the update the package has three pages: the letter, the medical record and the
            // EOB.
            Assert.Equal(3, package.Count);
            Assert.Contains("JaneRoe", package[0]);
            Assert.Contains("Medical record", string.Join(" ", package));
            Assert.Contains("EOB", string.Join(" ", package));
        }

        Assert.True((await appeals.DeleteAppeal(first.Id)).IsSuccess);
        // Both sides are ordered, so the check ignores the order the service lists appeals in.
        Assert.Equal(new[] { second.Id, draft.Id }.Order(), (await appeals.GetAllAppeals()).Value.Select(a => a.Id).Order());
        // An accident number that is not a number gives the new claim no claim id.
        var lettered = await appeals.CreateNewAppeal(new() { TemplateId = templateId, FilledTemplateUrl = "", AppealDetails = new() { MVANumber = "MVA-12" },
            AdditionalInformation = onNew.AdditionalInformation, ClaimToCreate = new() { PatientName = "JohnRoe", PracticeName = "OakClinic", PayerType = "Commercial" } });
        // The service's message is shown if the call fails.
        Assert.True(lettered.IsSuccess, lettered.Message);
        Assert.Equal(0, lettered.Value.ClaimForAppeal.ClaimID);

        // Appeals made at the same time each get a confirmation number of their own.
        var numbers = await Task.WhenAll(Enumerable.Range(0, 4).Select(async _ =>
        {
            // Each concurrent call gets its own scope and so its own DatabaseContext, because one
            // context can't serve parallel tasks.
            await using var each = program.Scope(claims);
            return (await each.ServiceProvider.GetRequiredService<IAppealService>().CreateNewAppeal(new() { ClaimForAppealId = first.ClaimForAppealId, TemplateId = templateId,
                FilledTemplateUrl = "", AppealDetails = new(), AdditionalInformation = onNew.AdditionalInformation })).Value.ConfirmationNumber;
        }));
        // Four calls giving four distinct values means no two appeals share a confirmation number.
        Assert.Equal(4, numbers.Distinct().Count());
    }

    [Fact]
    public async Task Appeal_scripts_are_added_changed_listed_switched_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var scripts = scope.ServiceProvider.GetRequiredService<IAppealScriptService>();
        await scripts.AddAppealScript(new CreateAppealScriptRequest { ScriptName = "Call payer", ScriptContent = "Ask for review" });
        // An empty request is refused as BadRequest.
        Assert.Equal(ResultStatus.BadRequest, (await scripts.AddAppealScript(new CreateAppealScriptRequest())).Status);
        // The name filter "Call" finds the one script. Single also checks the refused request
        // added nothing.
        var page = await scripts.GetAppealScriptsByFilter(new() { FilterBy = AppealScriptSearchOptions.ScriptName, SearchTerm = "Call" }, OrderByEnums.AppealScriptsOrderBy.ScriptName);
        var id = ((List<AppealScriptResponse>)page.Value.Data).Single().Id;

        Assert.True((await scripts.UpdateAppealScript(new UpdateAppealScriptRequest { Id = id, ScriptName = "Write payer", ScriptContent = "Send letter" })).IsSuccess);
        Assert.True((await scripts.UpdateAppealScriptStatus(id, false)).IsSuccess);
        var script = (await scripts.GetAppealScriptById(id)).Value;
        Assert.Equal(("Write payer", "Send letter", false), (script.ScriptName, script.ScriptContent, script.IsActive));
        // The dropdown still lists the script after it is switched off.
        Assert.Equal("Write payer", (await scripts.GetAppealScriptsForDDL()).Value.Single().Value);

        Assert.True((await scripts.DeleteAppealScript(id)).IsSuccess);
        // After deletion, reading the script by id gives BadRequest rather than NotFound, and an
        // empty dropdown gives NotFound.
        Assert.Equal(ResultStatus.BadRequest, (await scripts.GetAppealScriptById(id)).Status);
        Assert.Equal(ResultStatus.NotFound, (await scripts.GetAppealScriptsForDDL()).Status);
    }

    [Fact]
    public async Task Actionable_steps_are_kept_per_module()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var sp = scope.ServiceProvider;
        var steps = sp.GetRequiredService<IActionableStepService>();
        // Two modules of the same tenant: the appeals one and a second one used to show that steps
        // stay apart.
        var (appeals, other) = (Module(sp, "Appeals Processing"), Module(sp, "MVA Arbitration & Litigation"));
        await steps.AddActionableStep(new CreateActionableStepRequest { AppModuleId = appeals, StepName = "Call payer" });
        await steps.AddActionableStep(new CreateActionableStepRequest { AppModuleId = other, StepName = "File demand" });
        // Both step names contain "a", so getting a single row shows that the filter keeps only
        // the given module's steps.
        var page = await steps.GetActionableStepsByFilter(new() { FilterBy = ActionableStepSearchOptions.StepName, SearchTerm = "a" }, appeals, OrderByEnums.ActionableStepOrderBy.CreatedBy);
        var id = ((List<ActionableStepResponse>)page.Value.Data).Single().Id;

        Assert.True((await steps.UpdateActionableStep(new UpdateActionableStepRequest { Id = id, StepName = "Resubmit" })).IsSuccess);
        Assert.True((await steps.UpdateActionableStepStatus(id, false)).IsSuccess);
        var step = (await steps.GetActionableStepById(id)).Value;
        Assert.Equal(("Resubmit", false, appeals), (step.StepName, step.IsActive, step.AppModuleId));
        Assert.Equal("Resubmit", (await steps.GetActionableStepsForDDL(appeals)).Value.Single().Value);

        Assert.True((await steps.DeleteActionableStep(id)).IsSuccess);
        // The deleted step leaves the appeals dropdown empty, which is reported as NotFound, while
        // the other module's step remains.
        Assert.Equal(ResultStatus.NotFound, (await steps.GetActionableStepsForDDL(appeals)).Status);
        Assert.Equal("File demand", (await steps.GetActionableStepsForDDL(other)).Value.Single().Value);
    }
}
