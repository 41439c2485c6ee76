// Stands in for the maker's Structured Text compiler (AX.*): lexer, parser and syntax tree of the ST subset it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;
using AX.ST.Semantic.Pragmas;
using AX.ST.Syntax.Tree;
using AX.Text;
using AX.Text.Diagnostics;

namespace AX.ST.Syntax
{
    public enum TokenKind
    {
        Name,
        Literal,
        Pragma,
        Punctuation,
        End,
    }

    public sealed record Token(TokenKind Kind, string Text, SourceLocation Location);

    public sealed record Pragma(string Content, Location Location) : IPragma;

    public abstract record SyntaxNode(SourceLocation Location);

    public sealed record NamespaceSyntax(NameSyntax Name, List<SyntaxNode> Members) : SyntaxNode(Name.Location);

    public sealed record PouSyntax(SourceLocation Location, DeclarationKind Kind, Token Name, AccessModifier? Access, IPragma[] Pragmas) : SyntaxNode(Location)
    {
        public NameSyntax ReturnType { get; set; }

        public List<VarSyntax> Variables { get; } = new();

        public List<PouSyntax> Methods { get; } = new();

        public List<SyntaxNode> Body { get; } = new();
    }

    public sealed record VarSyntax(Token Name, Section Section, NameSyntax Type, IPragma[] Pragmas) : SyntaxNode(Name.Location);

    public sealed record NameSyntax(SourceLocation Location, List<Token> Parts) : SyntaxNode(Location);

    public sealed record LiteralSyntax(Token Token) : SyntaxNode(Token.Location);

    public sealed record UnarySyntax(SourceLocation Location, SemanticUnaryExpressionKind Kind, SyntaxNode Operand) : SyntaxNode(Location);

    public sealed record CallSyntax(SourceLocation Location, NameSyntax Target, List<(Token Name, SyntaxNode Value)> Arguments) : SyntaxNode(Location);

    public sealed record AssignmentSyntax(SourceLocation Location, SyntaxNode Target, SyntaxNode Value) : SyntaxNode(Location);
}

namespace AX.ST.Syntax.Tree
{
    public interface ISyntaxTree
    {
        bool HasDiagnostics { get; }

        IEnumerable<Diagnostic> GetDiagnostics();
    }

    public sealed class SyntaxTree : ISyntaxTree
    {
        private readonly List<Diagnostic> m_Diagnostics;

        public SyntaxTree(StringText text, List<SyntaxNode> members, List<Diagnostic> diagnostics)
        {
            Text = text;
            Members = members;
            m_Diagnostics = diagnostics;
        }

        public StringText Text { get; }

        public IReadOnlyList<SyntaxNode> Members { get; }

        public bool HasDiagnostics => m_Diagnostics.Count > 0;

        public IEnumerable<Diagnostic> GetDiagnostics()
        {
            return m_Diagnostics;
        }
    }
}

namespace AX.ST.Syntax.Parser
{
    public sealed class STParser
    {
        private static readonly Dictionary<string, Section> s_Sections = new(StringComparer.OrdinalIgnoreCase)
        {
            ["VAR"] = Section.Var,
            ["VAR_INPUT"] = Section.VarInput,
            ["VAR_OUTPUT"] = Section.Output,
            ["VAR_IN_OUT"] = Section.VarInOut,
            ["VAR_TEMP"] = Section.VarTemp,
            ["VAR_EXTERNAL"] = Section.VarExternal,
        };

        private static readonly Dictionary<string, DeclarationKind> s_Pous = new(StringComparer.OrdinalIgnoreCase)
        {
            ["FUNCTION"] = DeclarationKind.Function,
            ["FUNCTION_BLOCK"] = DeclarationKind.FunctionBlock,
            ["CLASS"] = DeclarationKind.Class,
            ["INTERFACE"] = DeclarationKind.Interface,
            ["METHOD"] = DeclarationKind.Method,
            ["PROGRAM"] = DeclarationKind.Program,
            ["CONFIGURATION"] = DeclarationKind.Configuration,
        };

        private readonly StringText m_Text;
        private readonly List<Token> m_Tokens = new();
        private int m_Position;

        private STParser(StringText text)
        {
            m_Text = text;
        }

        public static Task<ISyntaxTree> ParseTextAsync(StringText text)
        {
            return Task.FromResult<ISyntaxTree>(new STParser(text).Parse());
        }

        private Token Current => m_Tokens[m_Position];

        private SyntaxTree Parse()
        {
            var members = new List<SyntaxNode>();
            var diagnostics = new List<Diagnostic>();
            try
            {
                Lex();
                ParseMembers(members, null);
            }
            catch (SyntaxException e)
            {
                diagnostics.Add(new Diagnostic(e.Location, e.Message, DiagnosticSeverity.Error, "ST0001", null));
            }
            return new SyntaxTree(m_Text, members, diagnostics);
        }

        private void Lex()
        {
            string s = m_Text.Text;
            int i = 0;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
                int start = i;
                if (i >= s.Length)
                {
                    m_Tokens.Add(new Token(TokenKind.End, "end of file", Location(i, i)));
                    return;
                }
                char c = s[i];
                TokenKind kind = TokenKind.Punctuation;
                if (s.AsSpan(i).StartsWith("//"))
                {
                    i = s.IndexOf('\n', i) is var eol and >= 0 ? eol : s.Length;
                    continue;
                }
                if (s.AsSpan(i).StartsWith("(*"))
                {
                    i = Close(s.IndexOf("*)", i + 2, StringComparison.Ordinal), start, "comment") + 2;
                    continue;
                }
                if (c == '{')
                {
                    i = Close(s.IndexOf('}', i), start, "pragma") + 1;
                    m_Tokens.Add(new Token(TokenKind.Pragma, s[(start + 1)..(i - 1)].Trim(), Location(start, i)));
                    continue;
                }
                if (c == '\'')
                {
                    i = Close(s.IndexOf('\'', i + 1), start, "string") + 1;
                    kind = TokenKind.Literal;
                }
                else if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    i = Number(s, i);
                    kind = TokenKind.Literal;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    i = Word(s, i);
                    kind = TokenKind.Name;
                    if (i < s.Length && s[i] == '#')
                    {
                        char next = i + 1 < s.Length ? s[i + 1] : ' ';
                        i = next == '\'' ? Close(s.IndexOf('\'', i + 2), start, "string") + 1 : char.IsLetter(next) ? Word(s, i + 1) : Number(s, i + 1);
                        kind = TokenKind.Literal;
                    }
                    else if (s[start..i].ToUpperInvariant() is "TRUE" or "FALSE")
                    {
                        kind = TokenKind.Literal;
                    }
                }
                else
                {
                    i += s.AsSpan(i).StartsWith(":=") ? 2 : 1;
                    // Apart from these punctuation marks and ':=', the lexer reads no operator
                    // characters. In this stub '+', '*', '<' or '[' therefore stops parsing with
                    // an unexpected-character error, though Structured Text uses them.
                    if (!":;,().".Contains(c))
                    {
                        throw new SyntaxException(Location(start, i), $"Syntax error: unexpected character '{c}'");
                    }
                }
                m_Tokens.Add(new Token(kind, s[start..i], Location(start, i)));
            }
        }

        private int Close(int end, int start, string what)
        {
            return end >= 0 ? end : throw new SyntaxException(Location(start, start + 1), $"Syntax error: unterminated {what}");
        }

        private static int Word(string s, int i)
        {
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
            {
                i++;
            }
            return i;
        }

        private static int Number(string s, int i)
        {
            int start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.' || (i == start && s[i] == '-') || (s[i] is '+' or '-' && s[i - 1] is 'e' or 'E')))
            {
                i++;
            }
            return i;
        }

        private SourceLocation Location(int start, int end)
        {
            return new SourceLocation(m_Text, start, end - start);
        }

        private void ParseMembers(List<SyntaxNode> members, string end)
        {
            while (true)
            {
                var pragmas = Pragmas();
                if (end == null ? Current.Kind == TokenKind.End : Accept(end))
                {
                    return;
                }
                if (Accept("NAMESPACE"))
                {
                    var ns = new NamespaceSyntax(QualifiedName(), new List<SyntaxNode>());
                    ParseMembers(ns.Members, "END_NAMESPACE");
                    members.Add(ns);
                }
                else if (Accept("TYPE"))
                {
                    while (!Accept("END_TYPE"))
                    {
                        var name = ExpectName();
                        var type = new PouSyntax(name.Location, DeclarationKind.Struct, name, null, pragmas.Concat(Pragmas()).ToArray());
                        Expect(":");
                        Expect("STRUCT");
                        Variables(type.Variables, Section.Var, "END_STRUCT");
                        Expect(";");
                        members.Add(type);
                        pragmas = Pragmas();
                    }
                }
                else
                {
                    members.Add(Pou(pragmas, false));
                }
            }
        }

        private PouSyntax Pou(IPragma[] pragmas, bool inInterface)
        {
            var keyword = Current;
            if (keyword.Kind != TokenKind.Name || !s_Pous.TryGetValue(keyword.Text, out var kind))
            {
                throw Error("a declaration");
            }
            m_Position++;
            AccessModifier? access = Enum.TryParse(Current.Text, true, out AccessModifier a) && Current.Kind == TokenKind.Name ? a : null;
            if (access != null)
            {
                m_Position++;
            }
            var name = ExpectName();
            kind = inInterface ? DeclarationKind.MethodPrototype : kind;
            var pou = new PouSyntax(keyword.Location, kind, name, access, pragmas);
            if (Accept(":"))
            {
                pou.ReturnType = QualifiedName();
            }
            string end = "END_" + keyword.Text.ToUpperInvariant();
            while (!Accept(end))
            {
                var memberPragmas = Pragmas();
                if (kind == DeclarationKind.Configuration)
                {
                    Expect("PROGRAM");
                    var instance = ExpectName();
                    Expect(":");
                    pou.Variables.Add(new VarSyntax(instance, Section.Var, QualifiedName(), memberPragmas));
                    Expect(";");
                }
                else if (Current.Kind == TokenKind.Name && s_Sections.TryGetValue(Current.Text, out var section))
                {
                    m_Position++;
                    section = Accept("CONSTANT") && section == Section.VarExternal ? Section.VarExternalConstant : section;
                    Variables(pou.Variables, section, "END_VAR");
                }
                else if (Is("METHOD"))
                {
                    pou.Methods.Add(Pou(memberPragmas, kind == DeclarationKind.Interface));
                }
                else
                {
                    Statement(pou.Body);
                }
            }
            return pou;
        }

        private void Variables(List<VarSyntax> variables, Section section, string end)
        {
            while (!Accept(end))
            {
                var pragmas = Pragmas();
                var names = new List<Token> { ExpectName() };
                while (Accept(","))
                {
                    names.Add(ExpectName());
                }
                Expect(":");
                var type = QualifiedName();
                Expect(";");
                variables.AddRange(names.Select(n => new VarSyntax(n, section, type, pragmas)));
            }
        }

        /// <summary>
        /// In this stub a body statement can only be empty, an assignment or a call. IF, CASE, FOR,
        /// WHILE, REPEAT and RETURN, which IEC 61131-3 Structured Text defines, end parsing with a
        /// syntax error here, while an ST compiler accepts them.
        /// </summary>
        private void Statement(List<SyntaxNode> body)
        {
            if (Accept(";"))
            {
                return;
            }
            var target = Expression();
            if (Accept(":="))
            {
                var value = Expression();
                body.Add(new AssignmentSyntax(target.Location.To(value.Location), target, value));
            }
            else if (target is CallSyntax)
            {
                body.Add(target);
            }
            else
            {
                throw Error("':=' or '('");
            }
            Expect(";");
        }

        /// <summary>
        /// In this stub an expression is only a literal, REF(...), a dotted name or a call on one.
        /// It reads no binary operators such as + or AND, no array indexing and no parenthesised
        /// sub-expression, all of which Structured Text allows.
        /// </summary>
        private SyntaxNode Expression()
        {
            var first = Current;
            if (first.Kind == TokenKind.Literal)
            {
                m_Position++;
                return new LiteralSyntax(first);
            }
            if (Is("REF") && m_Tokens[m_Position + 1].Text == "(")
            {
                m_Position += 2;
                var operand = Expression();
                return new UnarySyntax(first.Location.To(Expect(")").Location), SemanticUnaryExpressionKind.AddressOf, operand);
            }
            var name = QualifiedName();
            if (!Accept("("))
            {
                return name;
            }
            var arguments = new List<(Token, SyntaxNode)>();
            while (!Is(")"))
            {
                Token parameter = null;
                if (Current.Kind == TokenKind.Name && m_Tokens[m_Position + 1].Text == ":=")
                {
                    parameter = Current;
                    m_Position += 2;
                }
                arguments.Add((parameter, Expression()));
                if (!Accept(","))
                {
                    break;
                }
            }
            return new CallSyntax(name.Location.To(Expect(")").Location), name, arguments);
        }

        private NameSyntax QualifiedName()
        {
            var parts = new List<Token> { ExpectName() };
            while (Accept("."))
            {
                parts.Add(ExpectName());
            }
            return new NameSyntax(parts[0].Location.To(parts[^1].Location), parts);
        }

        private IPragma[] Pragmas()
        {
            var pragmas = new List<IPragma>();
            while (Current.Kind == TokenKind.Pragma)
            {
                pragmas.Add(new Pragma(Current.Text, Current.Location));
                m_Position++;
            }
            return pragmas.ToArray();
        }

        private bool Is(string text)
        {
            return Current.Kind is TokenKind.Name or TokenKind.Punctuation && string.Equals(Current.Text, text, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string text)
        {
            bool found = Is(text);
            m_Position += found ? 1 : 0;
            return found;
        }

        private Token Expect(string text)
        {
            return Accept(text) ? m_Tokens[m_Position - 1] : throw Error($"'{text}'");
        }

        private Token ExpectName()
        {
            return Current.Kind == TokenKind.Name ? m_Tokens[m_Position++] : throw Error("a name");
        }

        private SyntaxException Error(string expected)
        {
            return new SyntaxException(Current.Location, $"Syntax error: expected {expected}, found '{Current.Text}'");
        }

        private sealed class SyntaxException(SourceLocation location, string message) : Exception(message)
        {
            public SourceLocation Location { get; } = location;
        }
    }
}
