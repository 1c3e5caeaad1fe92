/*
 * Supplies the current user through one parameterless method.
 */
namespace cyrelor.Infrastructure.Security.CurrentUserExtract;

public interface ICurrentUserProvider
{
    CurrentUser GetCurrentUser();
}
