/*
 * Lets each options type name its configuration section statically, per type.
 */
namespace cyrelor.Shared.Abstractions;

public interface IAppOptions
{
    static abstract string ConfigSectionPath { get; }
}
