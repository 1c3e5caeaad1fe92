/*
 * Holds the payer type, practice division, POS, logical operator and an IsPos flag, which defaults
 * to false.
 */
using cyrelor.Shared.Enums;

namespace cyrelor.Domain.ValueObjects;

public class ClaimConfigRules
{
    public PayerTypeEnum PayerType { get; set; }
    public PracticeDivisionEnum PracticeDivision { get; set; }
    public POSEnum POS { get; set; }
    public LogicalOperatorEnum LogicalOperators { get; set; }
    public bool IsPos { get; set; } = false;
}
