/*
 * Turns each mocking call in the tests into a MockInformation record that pairs the function being
 * mocked with its replacement. For each call, the mockFn and mockeeFn arguments are resolved to
 * declarations by name through the function lookup. An argument can name a function either as a
 * quoted string constant or as the address of an identifier. Among the mockee overloads, the first
 * one whose signature equals the signature of one of the mocks wins. A call whose arguments
 * resolve to nothing, or whose signatures never match, adds no record.
 */
using System.Collections.Generic;
using System.Linq;
using AxUnit.Analyzer.Mocking;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;

namespace AxUnit.Analyzer.Rules {
    internal partial class MockingRules {
        private partial class Verifier {
            private IEnumerable<MockInformation> CreateMockFunctionDeclarations(
                IEnumerable<ISemanticCallExpression> mockCalls,
                ILookup<CaseInsensitiveString, IPouDeclaration> functionLookup) {
                var mocks = new List<MockInformation>();
                foreach (var mockCall in mockCalls) {
                    // All declarations filed under the mockFn name; there may be several
                    // overloads.
                    var mockFns = FindDeclarations(GetArgumentExpression(mockCall, "mockFn"), functionLookup);
                    // the first mockee overload that has a mock of the same signature
                    var match = FindDeclarations(GetArgumentExpression(mockCall, "mockeeFn"), functionLookup)
                        .SelectMany(mockee => mockFns
                            .Where(mock => CreateSignatureComparable(mock).Equals(CreateSignatureComparable(mockee)))
                            .Select(mock => (Mockee: mockee, Mock: mock)))
                        .FirstOrDefault();
                    // FirstOrDefault on a tuple sequence gives a tuple of nulls, so a null Mockee
                    // means no pair matched, including when either argument resolved to no
                    // declarations.
                    if (match.Mockee != null) {
                        // The recorded location is the line span of the mocking call itself, not
                        // of either function declaration.
                        mocks.Add(new MockInformation(mockCall.Location.GetLineSpan(),
                            CreateFunctionDeclaration(match.Mock), CreateFunctionDeclaration(match.Mockee),
                            GetMockingTarget(match.Mockee.Kind)));
                    }
                }

                return mocks;
            }

            private IEnumerable<IPouDeclaration> FindDeclarations(ISemanticExpression argument,
                ILookup<CaseInsensitiveString, IPouDeclaration> functionLookup) {
                string name = null;
                if (argument is ISemanticConstantExpression constant) {
                    // Every single quote is removed, so the constant text 'Ns.Fn' gives the name
                    // Ns.Fn.
                    name = constant.Text.Replace("'", "");
                } else if (argument is ISemanticUnaryExpression unary && unary.Kind == SemanticUnaryExpressionKind.AddressOf) {
                    // If the operand is no resolvable identifier or declaration, the ?. chain
                    // leaves name null and the argument resolves to nothing.
                    name = TryGetPouDeclaration(TryGetIdentifierAccess(unary.Operand))?.FullyQualifiedName;
                }

                // An ILookup gives an empty sequence for a key it does not hold, so an unknown
                // name yields no declarations rather than throwing.
                return name == null ? Enumerable.Empty<IPouDeclaration>() : functionLookup[name];
            }

            private static AxUnitFunctionDeclaration CreateFunctionDeclaration(IPouDeclaration pou) {
                // For a declaration without a return type, ReturnTypeAccess is null and ?. makes
                // the return type null; only variables that IsRelevantSection accepts become
                // (name, type) parameters, in declaration order.
                return new AxUnitFunctionDeclaration(pou.FullyQualifiedName, pou.ReturnTypeAccess?.Type.FullyQualifiedName,
                    pou.Variables.Where(IsRelevantSection).Select(v => (v.Name, v.Type.FullyQualifiedName)).ToArray());
            }

            private static MockingTarget GetMockingTarget(DeclarationKind kind) {
                // Function maps to Fc and FunctionBlock to Fb; every other kind, not only methods,
                // maps to Method.
                return kind == DeclarationKind.Function ? MockingTarget.Fc
                    : kind == DeclarationKind.FunctionBlock ? MockingTarget.Fb
                    : MockingTarget.Method;
            }
        }
    }
}
