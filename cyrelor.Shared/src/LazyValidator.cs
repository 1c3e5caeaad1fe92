/*
 * Validates any object with a caller-chosen validator type, building one instance per validator
 * type on first use and sharing it across later calls and threads; both Validate methods wrap the
 * object in an untyped context and fetch that instance.
 */
using FluentValidation;
using FluentValidation.Results;
using System.Collections.Concurrent;

namespace cyrelor.Shared
{

    public static class LazyValidator
    {
        /// <summary>
        /// Keyed by the validator type's full name, and entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<IValidator>>
            Cache = new ConcurrentDictionary<string, Lazy<IValidator>>();

        public static ValidationResult Validate<TValidator>(object instanceToValidate)
            where TValidator : IValidator
        {
            ValidationContext<object> validationContext = new(instanceToValidate);
            var validator = CreateOrGetValidatorInstance<TValidator>();

            return validator.Value.Validate(validationContext);
        }

        public static async Task<ValidationResult> ValidateAsync<TValidator>(object instanceToValidate)
            where TValidator : IValidator
        {
            ValidationContext<object> validationContext = new(instanceToValidate);
            var validator = CreateOrGetValidatorInstance<TValidator>();

            return await validator.Value.ValidateAsync(validationContext);
        }

        private static Lazy<IValidator> CreateOrGetValidatorInstance<TValidator>()
            where TValidator : IValidator
        {
            var lazyValidator = new Lazy<IValidator>(() => Activator.CreateInstance<TValidator>(),
                LazyThreadSafetyMode.ExecutionAndPublication);

            // A fresh Lazy is made each call, but GetOrAdd returns the first one stored for the
            // key, so only that one runs the factory; ExecutionAndPublication makes concurrent
            // first reads build one instance.
            return Cache.GetOrAdd(typeof(TValidator).FullName!, _ => lazyValidator);
        }
    }
}
