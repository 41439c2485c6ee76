/*
 * Describes a function signature (name, return type, named and typed parameters) with equality
 * between declarations.
 */
using System;
using System.Collections.Generic;

namespace AxUnit.Analyzer
{
    public interface IAxUnitFunctionDeclaration : IEquatable<IAxUnitFunctionDeclaration>
    {
        string Name { get; }
        string ReturnTypeName { get; }
        IEnumerable<(string name, string type)> Parameters { get; }
    }
}
