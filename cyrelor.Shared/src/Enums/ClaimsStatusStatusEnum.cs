/*
 * Active or inactive state of a claim status; Active is 0, so it is the default.
 */
namespace cyrelor.Shared.Enums;
public enum ClaimsStatusStatusEnum
{
  Active,
  InActive
}
