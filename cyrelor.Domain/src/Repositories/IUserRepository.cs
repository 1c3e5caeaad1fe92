/*
 * Finds users by email or username value objects or by token, checks whether an email is already
 * taken, and sets a default password from a hashed value; lookups return the User entity.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.ValueObjects;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories;

public interface IUserRepository:IAsyncRepository<User>
{
    Task<User> GetByEmailAsync(Email email);
    Task<User> GetByUsernameAsync(Username username);
    Task<User> GetByRefreshTokenAsync(string updateToken);
    Task<bool> CheckIfEmailExistsAsync(Email email);

    Task<bool> SetDefaultPassword(Guid Id, string hashedPassword);
}
