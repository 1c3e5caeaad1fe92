/*
 * Result outcomes named like HTTP statuses but numbered in sequence: NotFound is 10, not 404.
 */
namespace cyrelor.Shared.Enums;

public enum ResultStatus
{
  Ok,
  Created,
  Accepted,
  NoContent,
  Found,
  NotModified,
  BadRequest,
  Unauthorized,
  PaymentRequired,
  Forbidden,
  NotFound,
  Conflict,
  Gone,
  Locked,
  InternalServerError
}
