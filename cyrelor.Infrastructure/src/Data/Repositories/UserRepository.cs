/*
 * Looks up users by id, email, username or refresh token, loading their tokens with them, and sets
 * a user's hashed password. It builds on the generic repository's set and tracking rules and
 * overrides its id lookup.
 */
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Data.Repositories.Common;
using Ardalis.GuardClauses;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.ValueObjects;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public class UserRepository(DatabaseContext databaseContext) : EfRepository<User>(databaseContext), IUserRepository
    {
        /// <summary>
        /// Keeps the same context the base class receives, so the save in SetDefaultPassword writes
        /// through the context the other queries use.
        /// </summary>
        private DatabaseContext _databaseContext = databaseContext;

        public override async Task<User?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            // The filtered include orders each user's tokens by ExpiresAt, with the latest expiry
            // first.
            return await (readOnly ? DbSet.AsNoTracking() : DbSet.AsQueryable())
                .Include(u => u.Tokens.OrderByDescending(t => t.ExpiresAt))
                .Where(u => u.Id == id).FirstOrDefaultAsync();
        }

        public async Task<User?> GetByEmailAsync(Email email)
        {
            return await DbSet
                .Include(u => u.Tokens.OrderByDescending(t => t.ExpiresAt))
                .Where(u => u.Email.Address == email.Address)
                .FirstOrDefaultAsync();
        }

        public async Task<User?> GetByUsernameAsync(Username username)
        {
            return await DbSet
                .Include(u => u.Tokens.OrderByDescending(t => t.ExpiresAt))
                .Where(u => u.Username.UniqueName == username.UniqueName)
                .FirstOrDefaultAsync();
        }

        public async Task<User?> GetByRefreshTokenAsync(string updateToken)
        {
            return await DbSet
                .Include(u => u.Tokens.Where(t => t.Refresh == updateToken))
                .Where(u => u.Tokens.Any(t => t.Refresh == updateToken))
                .FirstOrDefaultAsync();
        }

        public async Task<bool> CheckIfEmailExistsAsync(Email email)
        {
            // Untracked, since only existence is needed.
            return await DbSet.AsNoTracking()
                .Where(u => u.Email.Address == email.Address).AnyAsync();
        }

        public async Task<bool> SetDefaultPassword(Guid Id, string hashedPassword)
        {
            var user = await DbSet.Where(u => u.Id == Id).FirstOrDefaultAsync();
            user.SetHashedPassword(hashedPassword);
            DbSet.Update(user);
            // Saves at once and synchronously, unlike the base Update, which only stages the
            // change; the method returns true whenever it gets this far.
            _databaseContext.SaveChanges();
            return true;
        }

    }
}
