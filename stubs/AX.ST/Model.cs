// Stands in for the maker's Structured Text compiler (AX.*): the semantic model that analyzers read.
using System;
using System.Collections.Generic;
using System.Linq;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;
using AX.ST.Semantic.Model.Declarations.Types;
using AX.ST.Semantic.Pragmas;
using AX.ST.Semantic.Tree;
using AX.Text;
using AX.Text.Analyzer;
using AX.Text.Diagnostics;

namespace AX.ST.Semantic.Analyzer
{
    public interface ISemanticAnalyzer
    {
        void Analyze(Compilation compilation, Action<Diagnostic> addDiagnosticFunc);

        void Register(IServiceRegistry registry);
    }
}

namespace AX.ST.Semantic.Tree
{
    public interface ISemanticNode
    {
        IEnumerable<ISemanticNode> ChildNodes { get; }

        Location Location { get; }

        IEnumerable<ISemanticNode> GetDescendentNodes()
        {
            return ChildNodes.SelectMany(c => c.GetDescendentNodes().Prepend(c));
        }
    }

    public interface ISemanticTree
    {
        IEnumerable<IFunctionDeclaration> Functions { get; }

        IEnumerable<IPouDeclaration> FunctionBlocks { get; }

        IEnumerable<IPouDeclaration> Classes { get; }

        IEnumerable<IPouDeclaration> Interfaces { get; }

        IEnumerable<ITypeDeclaration> NamedTypes { get; }

        ISemanticNode GetRoot();
    }
}

namespace AX.ST.Semantic.Pragmas
{
    public interface IPragma
    {
        string Content { get; }

        Location Location { get; }
    }
}

namespace AX.ST.Semantic.Model
{
    public enum SemanticUnaryExpressionKind
    {
        AddressOf,
    }

    public interface ISemanticExpression : ISemanticNode
    {
        ITypeDeclaration Type { get; }
    }

    public interface ISemanticCallExpression : ISemanticExpression
    {
        ISemanticExpression Callee { get; }

        ISemanticParameterList ParameterList { get; }
    }

    public interface ISemanticParameterList : ISemanticNode, IEnumerable<ISemanticParameterAssignment>
    {
    }

    public interface ISemanticParameterAssignment : ISemanticNode
    {
        Symbol Parameter { get; }

        ISemanticExpression Argument { get; }
    }

    public interface ISemanticConstantExpression : ISemanticExpression
    {
        string Text { get; }

        byte[] GetBytes();
    }

    public interface ISemanticIdentifierAccess : ISemanticExpression
    {
        Symbol AccessedSymbol { get; }
    }

    public interface ISemanticMemberAccessExpression : ISemanticExpression
    {
        ISemanticExpression Instance { get; }

        ISemanticExpression Member { get; }
    }

    public interface ISemanticUnaryExpression : ISemanticExpression
    {
        SemanticUnaryExpressionKind Kind { get; }

        ISemanticExpression Operand { get; }
    }
}

namespace AX.ST.Semantic.Model.Declarations
{
    public enum Section
    {
        Var,
        VarInput,
        Output,
        VarInOut,
        VarTemp,
        VarExternal,
        VarExternalConstant,
        InputDecl,
    }

    public enum DeclarationKind
    {
        Function,
        FunctionBlock,
        Class,
        Interface,
        Method,
        MethodPrototype,
        Program,
        Configuration,
        Struct,
    }

    public enum AccessModifier
    {
        Public,
        Protected,
        Private,
        Internal,
    }

    public interface IDeclaration : ISemanticNode
    {
        Symbol Symbol { get; }

        IEnumerable<IPragma> Pragmas { get; }
    }

    public interface IVariableDeclaration : IDeclaration
    {
        string Name { get; }

        Section Section { get; }

        ITypeDeclaration Type { get; }
    }

    public interface IPouDeclaration : IDeclaration
    {
        string Name { get; }

        string FullyQualifiedName { get; }

        DeclarationKind Kind { get; }

        AccessModifier AccessModifier { get; }

        Scope ContainingScope { get; }

        Scope LocalScope { get; }

        IEnumerable<IVariableDeclaration> Variables { get; }

        IEnumerable<IFunctionDeclaration> Methods { get; }

        TypeAccess ReturnTypeAccess { get; }
    }

    public interface IFunctionDeclaration : IPouDeclaration
    {
    }

    // A namespace, or the local scope of a declaration; the root scope has the empty name.
    public class Scope
    {
        internal readonly Dictionary<string, object> Members = new(StringComparer.OrdinalIgnoreCase);

        public Scope(string name, Scope parent)
        {
            Name = name;
            Parent = parent;
        }

        public string Name { get; }

        public Scope Parent { get; }

        public string FullyQualifiedName => string.IsNullOrEmpty(Parent?.FullyQualifiedName) ? Name : Parent.FullyQualifiedName + "." + Name;

        // This stand-in has no compiler-internal scopes to leave out.
        public string FullyQualifiedNameExcludingInternals => FullyQualifiedName;
    }

    public sealed class Symbol : ISemanticNode
    {
        public Symbol(string name, Location location, IDeclaration declaration)
        {
            Name = name;
            Location = location;
            Declaration = declaration;
        }

        public string Name { get; }

        public Location Location { get; }

        public IDeclaration Declaration { get; internal set; }

        public IEnumerable<ISemanticNode> ChildNodes => Array.Empty<ISemanticNode>();
    }

    public sealed class TypeAccess
    {
        public TypeAccess(Symbol typeSymbol, ITypeDeclaration type)
        {
            TypeSymbol = typeSymbol;
            Type = type;
        }

        public Symbol TypeSymbol { get; }

        public ITypeDeclaration Type { get; }
    }
}

namespace AX.ST.Semantic.Model.Declarations.Types
{
    public enum TypeKind
    {
        Elementary,
        Struct,
        Function,
        FunctionBlock,
        Class,
        Interface,
        Method,
        Program,
        Reference,
        Error,
    }

    public interface ITypeDeclaration
    {
        string Name { get; }

        string FullyQualifiedName { get; }

        TypeKind Kind { get; }

        bool IsEqualType(ITypeDeclaration other);
    }

    public interface ICallableTypeDeclaration : ITypeDeclaration
    {
        IReadOnlyList<IVariableDeclaration> Parameters { get; }

        IPouDeclaration PouDeclaration { get; }

        ITypeDeclaration Type { get; }
    }
}
