// Stands in for the maker's Structured Text compiler (AX.*): the binder, which builds the semantic tree and reports what the compiler would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;
using AX.ST.Semantic.Model.Declarations.Types;
using AX.ST.Semantic.Pragmas;
using AX.ST.Semantic.Tree;
using AX.ST.Syntax;
using AX.ST.Syntax.Tree;
using AX.Text;
using AX.Text.Diagnostics;

namespace AX.ST.Semantic
{
    public sealed class Compilation
    {
        private readonly List<Diagnostic> m_Diagnostics = new();
        private readonly List<PouDeclaration> m_Pous = new();
        private readonly SemanticTree m_Tree = new();

        private Compilation(IEnumerable<ISyntaxTree> syntaxTrees)
        {
            var root = new Scope("", null);
            foreach (SyntaxTree tree in syntaxTrees)
            {
                m_Diagnostics.AddRange(tree.GetDiagnostics());
                Declare(tree.Members, root);
            }
            foreach (var pou in m_Pous)
            {
                DeclareVariables(pou);
            }
            foreach (var pou in m_Pous)
            {
                pou.Body.AddRange(pou.Syntax.Body.Select(s => BindStatement(s, pou)));
            }
        }

        public static Task<Compilation> Create(IEnumerable<ISyntaxTree> syntaxTrees)
        {
            return Task.FromResult(new Compilation(syntaxTrees));
        }

        public IEnumerable<Diagnostic> GetDiagnostics()
        {
            return m_Diagnostics;
        }

        public ISemanticTree GetSemanticTree()
        {
            return m_Tree;
        }

        private void Declare(IEnumerable<SyntaxNode> members, Scope scope)
        {
            foreach (var member in members)
            {
                if (member is NamespaceSyntax ns)
                {
                    var inner = scope;
                    foreach (var part in ns.Name.Parts)
                    {
                        if (!(inner.Members.TryGetValue(part.Text, out var found) && found is Scope s && found is not PouDeclaration))
                        {
                            s = new Scope(part.Text, inner);
                            inner.Members.TryAdd(part.Text, s);
                        }
                        inner = s;
                    }
                    Declare(ns.Members, inner);
                }
                else
                {
                    m_Tree.Declarations.Add(DeclarePou((PouSyntax)member, scope));
                }
            }
        }

        private PouDeclaration DeclarePou(PouSyntax syntax, Scope scope)
        {
            var pou = new PouDeclaration(syntax, scope);
            scope.Members.TryAdd(pou.Name, pou);
            m_Pous.Add(pou);
            pou.MethodList.AddRange(syntax.Methods.Select(m => DeclarePou(m, pou)));
            return pou;
        }

        private void DeclareVariables(PouDeclaration pou)
        {
            if (pou.Syntax.ReturnType is { } returnType)
            {
                var type = ResolveType(returnType, pou.Parent);
                pou.ReturnTypeAccess = new TypeAccess(new Symbol(returnType.Parts[^1].Text, returnType.Location, (type as TypeDeclaration)?.Pou), type);
            }
            foreach (var syntax in pou.Syntax.Variables)
            {
                var variable = new VariableDeclaration(syntax, ResolveType(syntax.Type, pou.Parent));
                pou.VariableList.Add(variable);
                pou.Members.TryAdd(variable.Name, variable);
            }
        }

        private static object Lookup(Scope scope, string name)
        {
            for (var s = scope; s != null; s = s.Parent)
            {
                if (s.Members.TryGetValue(name, out var found))
                {
                    return found;
                }
            }
            return null;
        }

        private TypeDeclaration ResolveType(NameSyntax name, Scope scope)
        {
            if (name.Parts.Count == 1 && TypeDeclaration.Elementary.TryGetValue(name.Parts[0].Text, out var elementary))
            {
                return elementary;
            }
            object found = Lookup(scope, name.Parts[0].Text);
            foreach (var part in name.Parts.Skip(1))
            {
                found = (found as Scope)?.Members.GetValueOrDefault(part.Text);
            }
            return found is PouDeclaration pou && pou.Type.Kind != TypeKind.Error ? pou.Type : Unknown(name);
        }

        private TypeDeclaration Unknown(NameSyntax name)
        {
            Report(name.Location, "ST0002", $"Unknown name '{string.Join(".", name.Parts.Select(p => p.Text))}'");
            return TypeDeclaration.Error;
        }

        private void Report(Location location, string code, string message)
        {
            m_Diagnostics.Add(new Diagnostic(location, message, DiagnosticSeverity.Error, code, null));
        }

        private ISemanticNode BindStatement(SyntaxNode statement, Scope scope)
        {
            if (statement is not AssignmentSyntax assignment)
            {
                return Bind(statement, scope);
            }
            var target = Bind(assignment.Target, scope);
            var value = Bind(assignment.Value, scope);
            CheckFits(value, target.Type);
            return new AssignmentStatement(target, value, assignment.Location);
        }

        private SemanticExpression Bind(SyntaxNode expression, Scope scope)
        {
            switch (expression)
            {
                case LiteralSyntax literal:
                    return Literal(literal.Token);
                case UnarySyntax unary:
                    var operand = Bind(unary.Operand, scope);
                    return new UnaryExpression(unary.Kind, operand, unary.Location, new TypeDeclaration("REF_TO " + operand.Type.Name, TypeKind.Reference));
                case CallSyntax call:
                    return BindCall(call, scope);
                default:
                    return BindName((NameSyntax)expression, scope);
            }
        }

        private SemanticExpression BindName(NameSyntax name, Scope scope)
        {
            var parts = name.Parts;
            object found = Lookup(scope, parts[0].Text);
            SemanticExpression expression = null;
            for (int i = 0; ; i++)
            {
                if (found is IDeclaration declaration)
                {
                    // inside a function or method, its own name is its return value
                    var type = found is VariableDeclaration variable ? variable.Type
                        : found == scope && ((PouDeclaration)found).ReturnTypeAccess is { } returnType ? returnType.Type
                        : ((PouDeclaration)found).Type;
                    var access = new IdentifierAccess(declaration.Symbol, parts[i].Location, type);
                    expression = expression == null ? access : new MemberAccess(expression, access, parts[0].Location.To(parts[i].Location));
                    if (i == parts.Count - 1)
                    {
                        return expression;
                    }
                    found = (type as TypeDeclaration)?.Pou?.Members.GetValueOrDefault(parts[i + 1].Text);
                }
                else if (found is Scope ns && i < parts.Count - 1)
                {
                    found = ns.Members.GetValueOrDefault(parts[i + 1].Text);
                }
                else
                {
                    return new IdentifierAccess(new Symbol(parts[i].Text, name.Location, null), name.Location, Unknown(name));
                }
            }
        }

        private SemanticExpression BindCall(CallSyntax call, Scope scope)
        {
            var callee = BindName(call.Target, scope);
            var callable = callee.Type as ICallableTypeDeclaration;
            if (callable == null && callee.Type.Kind != TypeKind.Error)
            {
                Report(call.Target.Location, "ST0005", $"'{callee.Type.Name}' cannot be called");
            }
            var parameters = callable?.Parameters ?? Array.Empty<IVariableDeclaration>();
            var list = new ParameterList(call.Location);
            for (int i = 0; i < call.Arguments.Count; i++)
            {
                var (name, syntax) = call.Arguments[i];
                var value = Bind(syntax, scope);
                var parameter = name == null ? parameters.ElementAtOrDefault(i) : parameters.FirstOrDefault(p => string.Equals(p.Name, name.Text, StringComparison.OrdinalIgnoreCase));
                var location = name == null ? syntax.Location : name.Location.To(syntax.Location);
                if (callable == null)
                {
                    continue;
                }
                if (parameter == null)
                {
                    Report(location, "ST0003", name == null ? $"Too many arguments for '{callable.Name}'" : $"'{callable.Name}' has no parameter '{name.Text}'");
                }
                else if (list.Any(a => a.Parameter == parameter.Symbol))
                {
                    Report(location, "ST0003", $"Parameter '{parameter.Name}' is assigned more than once");
                }
                else
                {
                    CheckFits(value, parameter.Type);
                    list.Add(new ParameterAssignment(parameter.Symbol, value, location));
                }
            }
            var returnType = callable?.PouDeclaration.ReturnTypeAccess?.Type ?? TypeDeclaration.Void;
            return new CallExpression(callee, list, call.Location, returnType);
        }

        private ConstantExpression Literal(Token token)
        {
            string text = token.Text;
            int hash = text.StartsWith('\'') ? -1 : text.IndexOf('#');
            string v = text[(hash + 1)..];
            object value = v.StartsWith('\'') ? v[1..^1]
                : v.ToUpperInvariant() is "TRUE" or "FALSE" ? v.ToUpperInvariant() == "TRUE"
                : decimal.TryParse(v.Replace("_", ""), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var d) ? d
                : double.TryParse(v.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r
                : null;
            var constant = new ConstantExpression(text, value, token.Location, TypeDeclaration.Error);
            if (hash > 0)
            {
                if (!TypeDeclaration.Elementary.TryGetValue(text[..hash], out var prefix))
                {
                    Report(token.Location, "ST0002", $"Unknown type '{text[..hash]}'");
                    return constant;
                }
                constant.Type = prefix;
                constant.IsTyped = true;
            }
            else if (value != null)
            {
                constant.Type = TypeDeclaration.Elementary[value switch { bool => "BOOL", string => "STRING", double => "LREAL", decimal and > long.MaxValue => "ULINT", _ => "LINT" }];
            }
            if (value == null || !Fits(value, (TypeDeclaration)constant.Type))
            {
                Report(token.Location, "ST0004", $"'{text}' is not a valid literal" + (value == null ? "" : $" of type '{constant.Type.Name}'"));
                constant.Type = TypeDeclaration.Error;
            }
            return constant;
        }

        private static bool Fits(object value, TypeDeclaration type)
        {
            return type.Category switch
            {
                'b' => value is bool,
                's' => value is string,
                'r' => value is decimal or double,
                'i' => value is decimal d && d >= type.Min && d <= type.Max,
                _ => false,
            };
        }

        /// <summary>
        /// Only constant values are checked here. In this stub, assigning or passing a variable of
        /// a mismatched type, such as a STRING variable to an INT one, reports nothing; an ST
        /// compiler reports the type mismatch.
        /// </summary>
        private void CheckFits(SemanticExpression value, ITypeDeclaration target)
        {
            if (value is not ConstantExpression constant || constant.Type.Kind == TypeKind.Error || target is not TypeDeclaration type || type.Kind == TypeKind.Error)
            {
                return;
            }
            var own = (TypeDeclaration)constant.Type;
            bool fits = !constant.IsTyped ? Fits(constant.Value, type)
                : own.Category == type.Category ? own.Min >= type.Min && own.Max <= type.Max && own.Size <= type.Size
                : own.Category == 'i' && type.Category == 'r';
            if (!fits)
            {
                Report(constant.Location, "ST0004", $"The literal '{constant.Text}' does not fit the type '{type.Name}'");
            }
            else if (!constant.IsTyped)
            {
                constant.Type = type;
            }
        }
    }

    internal sealed class SemanticTree : ISemanticTree, ISemanticNode
    {
        internal readonly List<PouDeclaration> Declarations = new();

        public IEnumerable<IFunctionDeclaration> Functions => Of(DeclarationKind.Function);

        public IEnumerable<IPouDeclaration> FunctionBlocks => Of(DeclarationKind.FunctionBlock);

        public IEnumerable<IPouDeclaration> Classes => Of(DeclarationKind.Class);

        public IEnumerable<IPouDeclaration> Interfaces => Of(DeclarationKind.Interface);

        public IEnumerable<ITypeDeclaration> NamedTypes => Declarations
            .Where(d => d.Kind is DeclarationKind.Struct or DeclarationKind.FunctionBlock or DeclarationKind.Class or DeclarationKind.Interface)
            .Select(d => d.Type);

        public IEnumerable<ISemanticNode> ChildNodes => Declarations;

        public Location Location => null;

        public ISemanticNode GetRoot()
        {
            return this;
        }

        private IEnumerable<PouDeclaration> Of(DeclarationKind kind)
        {
            return Declarations.Where(d => d.Kind == kind);
        }
    }
}

namespace AX.ST.Semantic.Model.Declarations
{
    public sealed class PouDeclaration : Scope, IFunctionDeclaration
    {
        internal readonly List<VariableDeclaration> VariableList = new();
        internal readonly List<PouDeclaration> MethodList = new();
        internal readonly List<ISemanticNode> Body = new();

        internal PouDeclaration(PouSyntax syntax, Scope parent) : base(syntax.Name.Text, parent)
        {
            Syntax = syntax;
            Symbol = new Symbol(Name, syntax.Name.Location, this);
            AccessModifier = syntax.Access ?? (Kind == DeclarationKind.Method ? AccessModifier.Protected : AccessModifier.Public);
            Type = Kind switch
            {
                DeclarationKind.Class => new TypeDeclaration(null, TypeKind.Class, this),
                DeclarationKind.Interface => new TypeDeclaration(null, TypeKind.Interface, this),
                DeclarationKind.Struct => new TypeDeclaration(null, TypeKind.Struct, this),
                DeclarationKind.Configuration => TypeDeclaration.Error,
                DeclarationKind.Function => new CallableType(TypeKind.Function, this),
                DeclarationKind.FunctionBlock => new CallableType(TypeKind.FunctionBlock, this),
                DeclarationKind.Program => new CallableType(TypeKind.Program, this),
                _ => new CallableType(TypeKind.Method, this),
            };
        }

        internal PouSyntax Syntax { get; }

        public Symbol Symbol { get; }

        public Location Location => Syntax.Location;

        public DeclarationKind Kind => Syntax.Kind;

        public AccessModifier AccessModifier { get; }

        public IEnumerable<IPragma> Pragmas => Syntax.Pragmas;

        public Scope ContainingScope => Parent;

        public Scope LocalScope => this;

        public IEnumerable<IVariableDeclaration> Variables => VariableList;

        public IEnumerable<IFunctionDeclaration> Methods => MethodList;

        public TypeAccess ReturnTypeAccess { get; internal set; }

        public TypeDeclaration Type { get; }

        public IEnumerable<ISemanticNode> ChildNodes => new ISemanticNode[] { Symbol }.Concat(VariableList).Concat(MethodList).Concat(Body);
    }

    public sealed class VariableDeclaration : IVariableDeclaration
    {
        internal VariableDeclaration(VarSyntax syntax, ITypeDeclaration type)
        {
            Symbol = new Symbol(syntax.Name.Text, syntax.Name.Location, this);
            Section = syntax.Section;
            Type = type;
            Pragmas = syntax.Pragmas;
        }

        public Symbol Symbol { get; }

        public string Name => Symbol.Name;

        public Section Section { get; }

        public ITypeDeclaration Type { get; }

        public IEnumerable<IPragma> Pragmas { get; }

        public Location Location => Symbol.Location;

        public IEnumerable<ISemanticNode> ChildNodes => Array.Empty<ISemanticNode>();
    }
}

namespace AX.ST.Semantic.Model.Declarations.Types
{
    public class TypeDeclaration : ITypeDeclaration
    {
        internal static readonly TypeDeclaration Error = new("?", TypeKind.Error);
        internal static readonly TypeDeclaration Void = new("VOID", TypeKind.Elementary);
        /// <summary>
        /// The table holds only the boolean, integer, bit-string, REAL, LREAL and STRING types. IEC
        /// 61131-3 elementary types such as TIME, DATE, CHAR and WSTRING are absent, so in this
        /// stub a variable or typed-literal prefix of those types reports ST0002, while an ST
        /// compiler accepts them.
        /// </summary>
        internal static readonly Dictionary<string, TypeDeclaration> Elementary = new[]
        {
            Of("BOOL", 'b', 1, 0, 1),
            Of("SINT", 'i', 1, sbyte.MinValue, sbyte.MaxValue),
            Of("INT", 'i', 2, short.MinValue, short.MaxValue),
            Of("DINT", 'i', 4, int.MinValue, int.MaxValue),
            Of("LINT", 'i', 8, long.MinValue, long.MaxValue),
            Of("USINT", 'i', 1, 0, byte.MaxValue),
            Of("UINT", 'i', 2, 0, ushort.MaxValue),
            Of("UDINT", 'i', 4, 0, uint.MaxValue),
            Of("ULINT", 'i', 8, 0, ulong.MaxValue),
            Of("BYTE", 'i', 1, 0, byte.MaxValue),
            Of("WORD", 'i', 2, 0, ushort.MaxValue),
            Of("DWORD", 'i', 4, 0, uint.MaxValue),
            Of("LWORD", 'i', 8, 0, ulong.MaxValue),
            Of("REAL", 'r', 4, decimal.MinValue, decimal.MaxValue),
            Of("LREAL", 'r', 8, decimal.MinValue, decimal.MaxValue),
            Of("STRING", 's', 0, 0, 0),
        }.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        private readonly string m_Name;

        internal TypeDeclaration(string name, TypeKind kind, PouDeclaration pou = null)
        {
            m_Name = name;
            Kind = kind;
            Pou = pou;
        }

        public string Name => Pou?.Name ?? m_Name;

        public string FullyQualifiedName => Pou?.FullyQualifiedName ?? m_Name;

        public TypeKind Kind { get; }

        internal PouDeclaration Pou { get; }

        internal char Category { get; private init; }

        internal int Size { get; private init; }

        internal decimal Min { get; private init; }

        internal decimal Max { get; private init; }

        public bool IsEqualType(ITypeDeclaration other)
        {
            return other != null && other.Kind == Kind && string.Equals(other.FullyQualifiedName, FullyQualifiedName, StringComparison.OrdinalIgnoreCase);
        }

        private static TypeDeclaration Of(string name, char category, int size, decimal min, decimal max)
        {
            return new TypeDeclaration(name, TypeKind.Elementary) { Category = category, Size = size, Min = min, Max = max };
        }
    }

    public sealed class CallableType : TypeDeclaration, ICallableTypeDeclaration
    {
        internal CallableType(TypeKind kind, Declarations.PouDeclaration pou) : base(null, kind, pou)
        {
        }

        public IReadOnlyList<IVariableDeclaration> Parameters => Pou.VariableList
            .Where(v => v.Section is Section.VarInput or Section.Output or Section.VarInOut)
            .ToArray<IVariableDeclaration>();

        public IPouDeclaration PouDeclaration => Pou;

        public ITypeDeclaration Type => this;
    }
}

namespace AX.ST.Semantic.Model
{
    public abstract class SemanticExpression : ISemanticExpression
    {
        protected SemanticExpression(Location location, ITypeDeclaration type)
        {
            Location = location;
            Type = type;
        }

        public Location Location { get; }

        public ITypeDeclaration Type { get; internal set; }

        public virtual IEnumerable<ISemanticNode> ChildNodes => Array.Empty<ISemanticNode>();
    }

    public sealed class IdentifierAccess(Symbol accessedSymbol, Location location, ITypeDeclaration type)
        : SemanticExpression(location, type), ISemanticIdentifierAccess
    {
        public Symbol AccessedSymbol { get; } = accessedSymbol;
    }

    public sealed class MemberAccess(ISemanticExpression instance, ISemanticExpression member, Location location)
        : SemanticExpression(location, member.Type), ISemanticMemberAccessExpression
    {
        public ISemanticExpression Instance { get; } = instance;

        public ISemanticExpression Member { get; } = member;

        public override IEnumerable<ISemanticNode> ChildNodes => new[] { Instance, Member };
    }

    public sealed class UnaryExpression(SemanticUnaryExpressionKind kind, ISemanticExpression operand, Location location, ITypeDeclaration type)
        : SemanticExpression(location, type), ISemanticUnaryExpression
    {
        public SemanticUnaryExpressionKind Kind { get; } = kind;

        public ISemanticExpression Operand { get; } = operand;

        public override IEnumerable<ISemanticNode> ChildNodes => new[] { Operand };
    }

    public sealed class ConstantExpression(string text, object value, Location location, ITypeDeclaration type)
        : SemanticExpression(location, type), ISemanticConstantExpression
    {
        public string Text { get; } = text;

        internal object Value { get; } = value;

        internal bool IsTyped { get; set; }

        public byte[] GetBytes()
        {
            var type = (TypeDeclaration)Type;
            return type.Category switch
            {
                'b' => new[] { Convert.ToByte(Value) },
                's' => Encoding.UTF8.GetBytes((string)Value),
                'r' when type.Size == 4 => BitConverter.GetBytes(Convert.ToSingle(Value)),
                'r' => BitConverter.GetBytes(Convert.ToDouble(Value)),
                'i' when type.Min < 0 => BitConverter.GetBytes(Convert.ToInt64(Value))[..type.Size],
                'i' => BitConverter.GetBytes(Convert.ToUInt64(Value))[..type.Size],
                _ => Array.Empty<byte>(),
            };
        }
    }

    public sealed class CallExpression(ISemanticExpression callee, ParameterList parameterList, Location location, ITypeDeclaration type)
        : SemanticExpression(location, type), ISemanticCallExpression
    {
        public ISemanticExpression Callee { get; } = callee;

        public ISemanticParameterList ParameterList { get; } = parameterList;

        public override IEnumerable<ISemanticNode> ChildNodes => new ISemanticNode[] { Callee, ParameterList };
    }

    public sealed class ParameterList(Location location) : List<ISemanticParameterAssignment>, ISemanticParameterList
    {
        public Location Location { get; } = location;

        public IEnumerable<ISemanticNode> ChildNodes => this;
    }

    public sealed class ParameterAssignment(Symbol parameter, ISemanticExpression argument, Location location) : ISemanticParameterAssignment
    {
        public Symbol Parameter { get; } = parameter;

        public ISemanticExpression Argument { get; } = argument;

        public Location Location { get; } = location;

        public IEnumerable<ISemanticNode> ChildNodes => new[] { Argument };
    }

    public sealed class AssignmentStatement(ISemanticExpression target, ISemanticExpression value, Location location) : ISemanticNode
    {
        public ISemanticExpression Target { get; } = target;

        public ISemanticExpression Value { get; } = value;

        public Location Location { get; } = location;

        public IEnumerable<ISemanticNode> ChildNodes => new[] { Target, Value };
    }
}
