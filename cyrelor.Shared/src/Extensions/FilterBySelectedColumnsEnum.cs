/*
 * Columns a selected-column filter can use.
 */
namespace cyrelor.Shared.Extensions;

public enum FilterBySelectedColumnsEnum
{
    PayerType,
    AgingBucket,
    Status
}
