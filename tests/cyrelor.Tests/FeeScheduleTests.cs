/*
 * Drives the fee schedule, fee schedule rule and modifier services through add, read, filtered
 * listing, dropdown, update, status change and delete, each in a freshly registered tenant.
 * Workbook builds a real .xlsx in memory with EPPlus. FeeSchedule uploads that workbook first and
 * then adds the schedule pointing at the stored document, which is the order the service needs.
 * Module, Get, Rows, FeeHeaders and the ids are internal so that MerTests can reuse them through a
 * static using. Rows turns a paged result into its list and fails the test unless the status is
 * Ok.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using cyrelor.Application.Interfaces.Enrollment;
using cyrelor.Application.Interfaces.PaymentValidation;
using cyrelor.Application.Requests.Enrollment.FeeSchedule;
using cyrelor.Application.Requests.PaymentValidation.FeeScheduleRule;
using cyrelor.Application.Requests.PaymentValidation.Modifier;
using cyrelor.Application.Responses.Enrollment;
using cyrelor.Application.Responses.PaymentValidation.FeeScheduleResponse;
using cyrelor.Application.Responses.PaymentValidation.Modifier;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;

namespace cyrelor.Tests;

/// <summary>Fee schedules with their workbook, fee schedule rules, modifiers.</summary>
[Collection("program")]
public class FeeScheduleTests(ProgramFixture program)
{
    /// <summary>
    /// Seeded ids of two bundling logics and one state. Rules refer to them by id, and the tests
    /// compare them against what the services return.
    /// </summary>
    internal static readonly Guid RvuLogic = Guid.Parse("AA7C2A55-E80D-41B2-81E8-EC42EAB9A172");
    internal static readonly Guid UnitLogic = Guid.Parse("F4F186F5-D434-43DA-A459-6F896B6F74B7");
    internal static readonly Guid NewYork = Guid.Parse("d2e3f4a5-1111-2222-3333-444444444475");

    internal static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The signed-in tenant's module of this title.</summary>
    internal static Task<Guid> Module(AsyncServiceScope scope, Claim[] claims, string title = "Payment Validations")
    {
        // Single throws unless the claims hold exactly one TenantId, so callers must pass the
        // claims of a signed-in tenant.
        var tenant = Guid.Parse(claims.Single(c => c.Type == "TenantId").Value);
        // SingleAsync fails the test when the tenant has no module of that title, or more than
        // one.
        return Get<DatabaseContext>(scope).AppModules.Where(m => m.TenantId == tenant && m.Title == title).Select(m => m.Id).SingleAsync();
    }

    /// <summary>An .xlsx whose first sheet holds these rows, the first being the headers.</summary>
    internal static IFormFile Workbook(string name, params object[][] rows)
    {
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("Sheet1");
        // Rows and columns are 1-based in EPPlus, hence the +1: rows[0] becomes the header row 1,
        // and rows[1][0] goes to cell A2.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cells[r + 1, c + 1].Value = rows[r][c];
        var bytes = package.GetAsByteArray();
        // Headers is assigned before ContentType because FormFile stores the content type in its
        // headers, and the initializer runs in written order.
        return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", name)
            { Headers = new HeaderDictionary(), ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" };
    }

    /// <summary>
    /// Sixteen columns; a fee row with only seven values leaves Add On and the percentile columns
    /// empty, and a row needs sixteen entries to put "Y" under Add On.
    /// </summary>
    internal static readonly object[] FeeHeaders =
        ["CPT Code", "State", "RVU", "MODIFIER", "PAR Fee Amount", "Non PAR Fee Amount", "Fee Schedule Type",
         "50th", "60th", "70th", "75th", "80th", "85th", "90th", "95th", "Add On"];

    /// <summary>Uploads a fee workbook and adds a fee schedule of the module with it.</summary>
    internal static async Task<Guid> FeeSchedule(AsyncServiceScope scope, Guid module, string name, params object[][] fees)
    {
        var service = Get<IFeeScheduleService>(scope);
        // The spread puts the header row first and the caller's fee rows after it, so the first
        // fee becomes sheet row 2.
        var doc = await service.UploadFeeScheduleDocument(new() { FileName = "fees.xlsx", DocumentFile = Workbook("fees.xlsx", [FeeHeaders, .. fees]) });
        Assert.True(doc.IsSuccess, doc.Message);
        // The schedule is added with the document the upload returned, so the upload must succeed
        // first; both steps assert success with the service's message.
        var added = await service.AddFeeSchedule(new() { AppModuleId = module, Name = name, EffectiveFrom = new(2024, 1, 1), EffectiveTo = new(2024, 12, 31), FeeScheduleDocument = doc.Value });
        Assert.True(added.IsSuccess, added.Message);
        return added.Value.Id;
    }

    [Fact]
    public async Task A_fee_schedule_keeps_its_uploaded_workbook_and_is_listed_updated_archived_switched_off_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var service = Get<IFeeScheduleService>(scope);
        var module = await Module(scope, claims);
        var file = Workbook("pip.xlsx", FeeHeaders, ["99213", "NY", 1.5, "", 100, 80, "Non-Facility"]);

        var doc = (await service.UploadFeeScheduleDocument(new() { FileName = "pip.xlsx", DocumentFile = file })).Value;
        Assert.Equal("pip.xlsx", doc.FileName);
        Assert.EndsWith(".xlsx", doc.FilePath);
        // The URL result is read dynamically through its Location property, and the stored file is
        // downloaded over HTTP; cell [2,1] is the first data row's CPT code, so "99213" shows the
        // workbook was stored intact.
        string url = ((dynamic)await Get<IFileStorageService>(scope).GetFileUrlAsync(doc.FilePath!)).Location;
        using (var stored = new ExcelPackage(new MemoryStream(await new HttpClient().GetByteArrayAsync(url))))
            Assert.Equal("99213", stored.Workbook.Worksheets.First().Cells[2, 1].Text);

        var added = await service.AddFeeSchedule(new() { AppModuleId = module, Name = "PIP 2024", EffectiveFrom = new(2024, 1, 1), EffectiveTo = new(2024, 12, 31), FeeScheduleDocument = doc });
        var id = added.Value.Id;
        // The schedule keeps the uploaded document's path, so reading it by id returns the same
        // FilePath.
        Assert.Equal(doc.FilePath, (await service.GetFeeScheduleById(id)).Value.FeeScheduleDocument!.FilePath);
        // A name search for "PIP" matches "PIP 2024", and it is the only schedule in this new
        // tenant.
        var row = Assert.Single(Rows<FeeScheduleResponse>(await service.GetFeeSchedulesByFilter(new() { FilterBy = FeeScheduleSearchOptions.Name, SearchTerm = "PIP" }, module)));
        Assert.Equal((id, "PIP 2024", true), (row.id, row.name, row.isActive));
        Assert.NotEmpty(row.createdByName);
        Assert.Contains((await service.GetFeeSchedulesForDDL()).Value, d => d.Id == id);

        var updated = await service.UpdateFeeSchedule(new() { Id = id, Name = "PIP 2024 old", EffectiveFrom = new(2024, 1, 1), EffectiveTo = new(2024, 6, 30), IsArchived = true,
            FeeScheduleDocument = new() { FileName = "pip2.xlsx", FilePath = doc.FilePath } });
        Assert.True(updated.IsSuccess, updated.Message);
        // Archiving takes the schedule out of the default listing, which then has nothing to
        // return and reports NotFound; the archived listing and GetFeeScheduleById still find it.
        Assert.Equal(ResultStatus.NotFound, (await service.GetFeeSchedulesByFilter(new(), module)).Status);
        Assert.Equal("PIP 2024 old", Assert.Single(Rows<FeeScheduleResponse>(await service.GetFeeSchedulesByFilter(new(), module, archived: true))).name);
        Assert.Equal("pip2.xlsx", (await service.GetFeeScheduleById(id)).Value.FeeScheduleDocument!.FileName);
        Assert.DoesNotContain((await service.GetFeeSchedulesForDDL()).Value, d => d.Id == id);

        // This update leaves IsArchived unset, and the listing below finds the schedule again, so
        // the update puts it back among unarchived schedules.
        await service.UpdateFeeSchedule(new() { Id = id, Name = "PIP 2024", FeeScheduleDocument = new() { FileName = "pip2.xlsx", FilePath = doc.FilePath } });
        // Switching the status off keeps the schedule in the listing, marked inactive, but drops
        // it from the dropdown.
        Assert.True((await service.UpdateFeeScheduleStatus(id, false)).IsSuccess);
        Assert.False(Assert.Single(Rows<FeeScheduleResponse>(await service.GetFeeSchedulesByFilter(new(), module))).isActive);
        Assert.DoesNotContain((await service.GetFeeSchedulesForDDL()).Value, d => d.Id == id);

        Assert.True((await service.DeleteFeeSchedule(id)).IsSuccess);
        // After the delete, both the read by id and the listing report NotFound.
        Assert.Equal(ResultStatus.NotFound, (await service.GetFeeScheduleById(id)).Status);
        Assert.Equal(ResultStatus.NotFound, (await service.GetFeeSchedulesByFilter(new(), module)).Status);

        // The listing's default order: newest first.
        foreach (var name in new[] { "PIP 2023", "PIP 2025" })
            await service.AddFeeSchedule(new() { AppModuleId = module, Name = name, EffectiveFrom = new(2024, 1, 1), EffectiveTo = new(2024, 12, 31), FeeScheduleDocument = doc });
        // "PIP 2025" was added after "PIP 2023", so it comes first.
        Assert.Equal(["PIP 2025", "PIP 2023"], Rows<FeeScheduleResponse>(await service.GetFeeSchedulesByFilter(new(), module)).Select(r => r.name));
        // A new tenant's dropdown lists none of them.
        await using var other = program.Scope((await SignIn.NewTenant(program)).Claims);
        // The dropdown is scoped to the caller's tenant, so a tenant just registered sees an empty
        // list.
        Assert.Empty((await Get<IFeeScheduleService>(other).GetFeeSchedulesForDDL()).Value);
    }

    [Fact]
    public async Task A_fee_schedule_rule_keeps_its_bundling_logics_and_is_listed_updated_switched_off_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var service = Get<IFeeScheduleRuleService>(scope);
        var module = await Module(scope, claims);
        // A rule needs an existing fee schedule, so one is uploaded and added first with a single
        // 99213 row.
        var feeSchedule = await FeeSchedule(scope, module, "PIP", ["99213", "NY", 1, "", 100, 80, "Non-Facility"]);

        var states = (await service.GetStatesForDDL()).Value;
        // The state dropdown is seeded with 52 entries, and the NewYork id maps to "New York".
        Assert.Equal(52, states.Count);
        Assert.Equal("New York", states.Single(s => s.Id == NewYork).Value);
        // The bundling logics come back as exactly these five ids, in this fixed order.
        Assert.Equal([RvuLogic, Guid.Parse("6732FAFF-B0C0-4360-83DD-92D5E55BEEA1"), UnitLogic, Guid.Parse("4F5C3F15-967F-4103-8B4B-B1084962A3D2"), Guid.Parse("9368F081-ECC3-45A1-A1EA-3AF2C6965952")],
            (await service.GetBundlingLogicsForDDL()).Value.Select(l => l.Id));

        // IsStateSelected with StateId scopes the rule to New York; two logics are saved as
        // selected.
        var added = await service.AddFeeScheduleRule(new() { Rulename = "NY PIP", AppModuleId = module, FeeScheduleId = feeSchedule, IsStateSelected = true, StateId = NewYork,
            RVUBundlingLogics = [new() { LogicId = RvuLogic, IsSelected = true }, new() { LogicId = UnitLogic, IsSelected = true }] });
        Assert.True(added.IsSuccess, added.Message);
        var id = added.Value.Id;
        // The tenant is new, so the dropdown holds only this rule.
        Assert.Equal(id, Assert.Single((await service.GetFeeScheduleRulesForDDL()).Value).Id);
        var rule = (await service.GetFeeScheduleRuleById(id)).Value;
        Assert.Equal((NewYork, feeSchedule), (rule.StateId, rule.FeeScheduleId));
        // Order sorts the ids, so the expected pair must be written in sorted order, not in the
        // order the rule saved them.
        Assert.Equal([RvuLogic, UnitLogic], rule.RVUBundlingLogics.Select(l => l.LogicId).Order());
        // A name search for "NY" matches "NY PIP"; the row carries the rule name in its
        // feeScheduleName field.
        var row = Assert.Single(Rows<FeeScheduleRuleResponse>(await service.GetFeeScheduleRulesByFilter(new() { FilterBy = FeeScheduleRuleSearchOptions.Name, SearchTerm = "NY" }, module, OrderByEnums.GetMerFeeRulesOrderBy.Name)));
        Assert.Equal((id, "NY PIP", true), (row.Id, row.feeScheduleName, row.isActive));

        // The update keeps the RVU link (by its id), drops the unit one and adds the add-on one.
        var kept = rule.RVUBundlingLogics.Single(l => l.LogicId == RvuLogic).Id;
        // The update also switches the rule from state to ZIP scoping, with the range 100 to 149
        // given as strings.
        Assert.True((await service.UpdateFeeScheduleRule(new() { Id = id, Rulename = "NY PIP 2", FeeScheduleId = feeSchedule, IsZipSelected = true, MinZipValue = "100", MaxZipValue = "149",
            RVUBundlingLogics = [new() { Id = kept, LogicId = RvuLogic, IsSelected = false }, new() { LogicId = Guid.Parse("6732FAFF-B0C0-4360-83DD-92D5E55BEEA1"), IsSelected = true }] })).IsSuccess);
        // A new scope gets its own database context, so this read shows what the update saved
        // rather than entities still tracked in the first scope.
        await using (var fresh = program.Scope(claims))
        {
            rule = (await Get<IFeeScheduleRuleService>(fresh).GetFeeScheduleRuleById(id)).Value;
            Assert.Equal(("NY PIP 2", true, "149"), (rule.Rulename, rule.IsZipSelected, rule.MaxZipValue));
            // OrderBy on the id's string form puts "6732..." before "aa7c..." because digits sort
            // before letters, which gives the expected order: the added logic first, then the kept
            // RVU link now unselected.
            Assert.Equal([(Guid.Parse("6732FAFF-B0C0-4360-83DD-92D5E55BEEA1"), true), (RvuLogic, false)], rule.RVUBundlingLogics.Select(l => (l.LogicId, l.IsSelected)).OrderBy(l => l.LogicId.ToString()));
        }

        Assert.True((await service.UpdateFeeScheduleRuleStatus(id, false)).IsSuccess);
        Assert.Empty((await service.GetFeeScheduleRulesForDDL()).Value);
        // An inactive rule is left out of the dropdown but still listed, with isActive false.
        Assert.False(Assert.Single(Rows<FeeScheduleRuleResponse>(await service.GetFeeScheduleRulesByFilter(new(), module, OrderByEnums.GetMerFeeRulesOrderBy.None))).isActive);
        Assert.True((await service.DeleteFeeScheduleRule(id)).IsSuccess);
        // After deletion a read by id reports BadRequest, unlike a deleted fee schedule, which
        // reports NotFound.
        Assert.Equal(ResultStatus.BadRequest, (await service.GetFeeScheduleRuleById(id)).Status);
        Assert.Equal(ResultStatus.NotFound, (await service.GetFeeScheduleRulesByFilter(new(), module, OrderByEnums.GetMerFeeRulesOrderBy.None)).Status);
    }

    [Fact]
    public async Task A_modifier_keeps_its_conditions_and_is_listed_updated_switched_off_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var service = Get<IModifierService>(scope);
        var module = await Module(scope, claims);

        // The modifier starts with one condition; the name "50" is what the name search below
        // looks for.
        var added = await service.AddModifier(new() { AppModuleId = module, ModifierName = "50",
            ModifierConditions = [new() { ModifierConditionName = "Practice Division", ModifierConditionValue = "D2", Operation = "=", LogicalOperator = "AND" }] });
        var id = added.Value.Id;
        var condition = Assert.Single((await service.GetModifierById(id)).Value.ModifierConditions!);
        Assert.Equal(("Practice Division", "D2"), (condition.ModifierConditionName, condition.ModifierConditionValue));
        var row = Assert.Single(Rows<ModifierResponse>(await service.GetModifiersByFilter(new() { FilterBy = ModifierSearchOptions.Name, SearchTerm = "50" }, module, OrderByEnums.GetModifiersOrderBy.ModifierName)));
        Assert.Equal((id, "50", true), (row.id, row.modifierName, row.isActive));
        Assert.Equal(id, Assert.Single((await service.GetModifiersForDDL()).Value).Id);

        // Giving the first condition its Id updates it in place, to value D1; the condition
        // without an Id is added as a new one.
        Assert.True((await service.UpdateModifier(new() { Id = id, ModifierName = "59", MultiplicationFactor = "0.8", ModifierConditions =
            [new() { Id = condition.Id, ModifierConditionName = "Practice Division", ModifierConditionValue = "D1" }, new() { ModifierConditionName = "State", ModifierConditionValue = "NY" }] })).IsSuccess);
        await using (var fresh = program.Scope(claims))
        {
            var modifier = (await Get<IModifierService>(fresh).GetModifierById(id)).Value;
            Assert.Equal(("59", "0.8"), (modifier.ModifierName, modifier.MultiplicationFactor));
            // Order sorts the values, so "D1" comes before "NY" whichever way they were saved.
            Assert.Equal(["D1", "NY"], modifier.ModifierConditions!.Select(c => c.ModifierConditionValue).Order());
        }

        Assert.True((await service.UpdateModifierStatus(id, false)).IsSuccess);
        Assert.Empty((await service.GetModifiersForDDL()).Value);
        Assert.False(Assert.Single(Rows<ModifierResponse>(await service.GetModifiersByFilter(new(), module, OrderByEnums.GetModifiersOrderBy.None))).isActive);
        Assert.True((await service.DeleteModifier(id)).IsSuccess);
        // As with fee schedule rules, a deleted modifier read by id reports BadRequest.
        Assert.Equal(ResultStatus.BadRequest, (await service.GetModifierById(id)).Status);
    }

    /// <summary>The page's rows; the page must have come back.</summary>
    internal static List<T> Rows<T>(IApiResult page)
    {
        // Fails with the service's message unless the page came back Ok, so a NotFound or an error
        // shows up as a clear assertion.
        Assert.True(page.Status == ResultStatus.Ok, page.Message);
        // Value.Data is reached dynamically and cast to List<T>; the cast throws if the page holds
        // rows of another type.
        return (List<T>)((dynamic)page).Value.Data;
    }
}
