using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Shared.Enums;
using Xunit.Abstractions;
namespace cyrelor.Tests;
[Collection("program")]
public class ScratchTests(ProgramFixture program, ITestOutputHelper o)
{
    [Fact]
    public async Task Scratch()
    {
        var t = await ClaimTests.MakeTenant(program, "0", "4", "5", "3", "1", "2");
        await using var scope = program.Scope(t.Claims);
        var s = scope.ServiceProvider.GetRequiredService<IClaimService>();
        void P(string n, cyrelor.Shared.Result.IApiResult r) => o.WriteLine($"{n}: {r.Status} {(r as dynamic).Message}");
        P("com", await s.GetCommercialClaimsByFilter(CommercialStatusEnum.Assigned, new() { FilterBy = CommercialClaimsSearchOptions.PatientName }));
        P("com0", await s.GetCommercialClaims(CommercialStatusEnum.Assigned));
        P("mva", await s.GetMVAClaimsByFilter(MVAStatusEnum.Pending, new() { FilterBy = MVAClaimsSearchOptions.PracticeName, SearchTerm = "North" }));
        P("mva0", await s.GetMVAClaims(MVAStatusEnum.Pending));
        P("wc", await s.GetWCClaimsByFilter(WCStatusEnum.Aging, new() { FilterBy = WCClaimsSearchOptions.PayerType, SearchTerm = "Comm" }));
        P("wc0", await s.GetWCClaims(WCStatusEnum.Aging));
        P("arb", await s.GetArbitrationClaimsByFilter(ArbitrationStatusEnum.Disputed, new()));
        P("arb0", await s.GetArbitrationClaims(ArbitrationStatusEnum.Disputed));
        P("nsa", await s.GetNSAClaimsByFilter(NSAStatusEnum.Reviewed, new()));
        P("nsa0", await s.GetNSAClaims(0));
        P("lit", await s.GetLitigationClaimsByFilter(LitigationStatusEnum.Dashboard, new()));
        P("lit0", await s.GetLitigationClaims(0));
        P("ci", await s.GetClientInterventionClaimsByFilter(ClientInterventionStatusEnum.Pending, new()));
        P("ci0", await s.GetClientInterventionClaims(0));
        P("ap", await s.GetApprovalClaimsByFilter(ApprovalManagementStatusEnum.Requested, new()));
        P("ap0", await s.GetApprovalClaims(0));
    }
}
