/*
 * Stores and reads modifiers through the database context. Add, Update and CreateModifierAsync
 * write immediately. Reads go either by id, loading the modifier's conditions, or by exact name.
 */
using Ardalis.GuardClauses;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.PaymentValidation;
using cyrelor.Infrastructure.Data.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories.PaymentValidation
{
    public class ModifierRepository : IModifierRepository
    {
        private DatabaseContext _context;
        private bool disposedValue;

        /// <summary>
        /// Only the context is kept, and every operation below runs through it.
        /// </summary>
        public ModifierRepository(DatabaseContext _context,ITenantProvider tenantProvider)
        {
            this._context = _context;

        }
       

        public void Add(ModifierAggregate entity)
        {
            _context.Modifiers.Add(entity);
            _context.SaveChanges();
        }

        public void AddRange(IEnumerable<ModifierAggregate> entities)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This is the async counterpart of Add and hands back the saved instance, now tracked by
        /// the context.
        /// </summary>
        public async Task<ModifierAggregate> CreateModifierAsync(ModifierAggregate modifier)
        {
            _context.Modifiers.Add(modifier);
            await _context.SaveChangesAsync();
            return modifier;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// ModifierConditions is loaded with the modifier, and null is returned when no row has
        /// this id.
        /// </summary>
        public async Task<ModifierAggregate?> GetByIdAsync(Guid id, bool readOnly = false)
            => await _context.Modifiers
                .Where(x => x.Id == id)
                .Include(x => x.ModifierConditions)
                .FirstOrDefaultAsync();

        /// <summary>
        /// The name must match exactly as the database compares strings. With several matches the
        /// first one is returned with no ordering, and its conditions are not loaded.
        /// </summary>
        public async Task<ModifierAggregate?> GetModifierByNameAsync(string modifierName)
        => await _context.Modifiers.Where(x => x.ModifierName == modifierName).FirstOrDefaultAsync();

        public void Remove(ModifierAggregate entity)
        {
            throw new NotImplementedException();
        }

        public void RemoveRange(IEnumerable<ModifierAggregate> entities)
        {
            throw new NotImplementedException();
        }

        public void Update(ModifierAggregate entity)
        {
            // The save happens at once, together with any other pending changes in the same
            // context.
            _context.Modifiers.Update(entity);
            _context.SaveChanges();
        }

        public void UpdateRange(IEnumerable<ModifierAggregate> entities)
        {
            throw new NotImplementedException();
        }
    }
}
