using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using Xunit.Abstractions;
namespace cyrelor.Tests;
[Collection("program")]
public class ScratchTests(ProgramFixture program, ITestOutputHelper o)
{
    [Fact]
    public async Task Scratch()
    {
        var t = await ClaimTests.MakeTenant(program, "0", "0", "0");
        await using var scope = program.Scope(t.Claims);
        var s = scope.ServiceProvider.GetRequiredService<IClaimService>();
        var docs = scope.ServiceProvider.GetRequiredService<IClaimDocumentService>();
        var c = t.Rows[0];
        o.WriteLine((await s.AssignClaimToUser(c.Id, t.Admin, t.Module)).Message);
        var la = await s.GetClaimAssignmentsByFilter(new()); o.WriteLine($"la {la.Status} {la.Message} {la.Value?.TotalCount}");
        o.WriteLine((await s.AddClaimNote(new() { ClaimId = c.Id, Note = "Called the payer" })).Message);
        o.WriteLine((await s.AddClaimNote(new() { ClaimId = c.Id, Note = "Payer will reprocess" })).Message);
        var notes = await s.GetClaimNotes(new(), c.Id); o.WriteLine($"notes {notes.Status} {notes.Message} {string.Join("|", ((IEnumerable<ClaimNotesResponse>?)notes.Value?.Data)?.Select(n => n.Note + "/" + n.createdBy + "/" + n.createdDateTime) ?? [])}");
        var fu = await s.AddClaimFollowUpAlert(new() { ClaimId = c.Id, FollowUpAlertDays = 3, FollowUpDate = DateTime.UtcNow.AddDays(3), FollowUpUserId = t.Admin, NoteDetail = "Check again" }); o.WriteLine($"fu {fu.Status} {fu.Message}");
        var det = await s.GetClaimDetail(c.Id); o.WriteLine($"det fu={det.Value?.FollowUpAlertDays}");
        var file = new FormFile(new MemoryStream(Encoding.UTF8.GetBytes("EOB text")), 0, 8, "file", "eob.txt") { Headers = new HeaderDictionary(), ContentType = "text/plain" };
        var add = await docs.AddDocumentAsync(new() { file = file, fileName = "eob.txt", claimId = c.Id }); o.WriteLine($"add {add.Status} {add.Message}");
        var list = await docs.GetClaimDocumentsByFilter(new(), c.Id, OrderByEnums.GetClaimDocumentsOrderBy.FileName); o.WriteLine($"list {list.Status} {list.Message}");
        var doc = ((IEnumerable<ClaimDocumentResponse>)list.Value.Data).Single();
        var url = await docs.DownloadDocumentAsync(doc.id); o.WriteLine($"url {url.Status} v={url.Value} m={url.Message}");
        o.WriteLine($"del {(await docs.DeleteDocumentAsync(doc.id)).Message}");
        list = await docs.GetClaimDocumentsByFilter(new(), c.Id, OrderByEnums.GetClaimDocumentsOrderBy.FileName); o.WriteLine($"list2 {list.Status} {list.Message}");
        var ai = await s.GenerateAIBasedClaimSummary(c.Id); o.WriteLine($"ai {ai.Status} {ai.Message} {ai.Value}");
    }
}
