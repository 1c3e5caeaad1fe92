/*
 * Active or inactive state of a claim reason; Active is 0, so it is the default.
 */
namespace cyrelor.Shared.Enums;
public enum ClaimsReasonStatusEnum
{
  Active,
  InActive
}
