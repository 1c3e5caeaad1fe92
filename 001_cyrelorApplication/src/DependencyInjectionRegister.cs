using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Scrutor;
using cyrelor.Shared.Abstractions;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using MediatR;
using AutoMapper;
namespace cyrelor.Application;

/// <summary>
/// Static registration class holding the assemblies scanned when wiring handlers, mappings and
/// services.
/// </summary>
[ExcludeFromCodeCoverage]
public static class DependencyInjectionRegister
{
    /// <summary>
    /// Only the assembly holding this class is scanned; types elsewhere aren't found.
    /// </summary>
    private static readonly Assembly[] AssembliesToScan = { Assembly.GetExecutingAssembly() };

}
