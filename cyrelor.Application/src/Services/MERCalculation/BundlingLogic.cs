/*
 * Lists five bundling logic kinds as enum values, numbered from zero in declaration order.
 */
namespace cyrelor.Application.Services.MERCalculation
{
    public enum BundlingLogic
    {
        RVULogic,
        UCRLogic,
        PIPLogic,
        AddonLogic,
        UnitLogic
    }
}
