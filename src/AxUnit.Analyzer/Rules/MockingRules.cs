/*
 * Checks calls to AxUnit.Mocking.Mock and publishes the mock declarations they describe. Verify
 * flattens every function, function block and class or interface method into its call expressions,
 * then picks the calls whose callee type is the Mock function. It resolves each call's mockeeFn
 * and mockFn arguments to declarations through a case-insensitive lookup. It then reports
 * diagnostics for unresolved names, signature mismatches, kind mismatches and method mocks
 * declared outside the calling class. MockingRules only acts as a factory that hands the tree, the
 * diagnostic sink and the result holder to a new Verifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations;
using AX.ST.Semantic.Model.Declarations.Types;
using AX.ST.Semantic.Tree;
using AX.Text.Diagnostics;

namespace AxUnit.Analyzer.Rules {
    internal partial class MockingRules : IAnalyzerRuleFactory {
        private partial class Verifier : IAnalyzerRule {
            /// <summary>
            /// Source of every POU the rule searches, both for callers and for lookup candidates.
            /// </summary>
            private readonly ISemanticTree SemanticTree;
            private readonly ReportDiagnostic ReportDiagnostic;
            /// <summary>
            /// Receives the built mock declarations through SetValue while no underspecified mock
            /// has been met.
            /// </summary>
            private readonly IAxUnitAnalyzerResult Result;

            public Verifier(ISemanticTree semanticTree, ReportDiagnostic reportDiagnostic, IAxUnitAnalyzerResult result) {
                this.SemanticTree = semanticTree;
                this.ReportDiagnostic = reportDiagnostic;
                this.Result = result;
            }

            /// <summary>
            /// Builds the lookup candidates: callees of mockable kind, including ones reached only
            /// through a call, plus every function, function block, interface method and class
            /// method of the tree.
            /// </summary>
            private IEnumerable<IPouDeclaration> GetAllFunctionDeclarations(IEnumerable<ISemanticCallExpression> callExpressions) {
                var ret = callExpressions.Select(call => call.Callee.Type)
                    .OfType<ICallableTypeDeclaration>().Distinct()
                    .Select((ctd) => ctd.PouDeclaration)
                    .Where((pouDeclaration) => IsMockablePouDeclKind(pouDeclaration.Kind))
                    .Concat(SemanticTree.Functions)
                    .Concat(SemanticTree.FunctionBlocks)
                    .Concat(SemanticTree.Interfaces.SelectMany(cd => cd.Methods))
                    .Concat(SemanticTree.Classes.SelectMany(classDcl => classDcl.Methods)).Distinct();
                return ret;
            }

            /// <summary>
            /// Only the kinds that the first part of GetAllFunctionDeclarations takes from call
            /// targets; MethodPrototype is not among them.
            /// </summary>
            private static bool IsMockablePouDeclKind(DeclarationKind pouDeclaration) {
                switch (pouDeclaration) {
                    case DeclarationKind.FunctionBlock:
                    case DeclarationKind.Function:
                    case DeclarationKind.Method:
                        return true;
                }

                return false;
            }

            public void Verify() {
                // Pairs every call with the POU containing it, so the method-scope check can find
                // the caller; the array is then scanned twice.
                var callExpressions =
                    (from caller in
                        SemanticTree.Functions.Cast<IPouDeclaration>()
                            .Concat(SemanticTree.FunctionBlocks)
                            .Concat(SemanticTree.Classes.SelectMany(cd => cd.Methods))
                            .Concat(SemanticTree.Interfaces.SelectMany(cd => cd.Methods))
                    let callsOfCaller = ExtractSemanticCallExpressions(caller)
                    from callExpression in callsOfCaller
                    select (Function: caller, CallExpression: callExpression)).ToArray();
                var functionDeclarations = GetAllFunctionDeclarations(callExpressions.Select((ce) => ce.CallExpression));

                // Matches by the exact fully qualified name of the callee type.
                var mockCalls = callExpressions.Where(
                    (ce) => ce.CallExpression.Callee.Type.FullyQualifiedName == "AxUnit.Mocking.Mock").ToArray();
                // Overloads share a fully qualified name, so one key can give several
                // declarations, for example every overload of a mockee.
                var functionLookup = functionDeclarations.ToLookup((f) => new CaseInsensitiveString(f.FullyQualifiedName));

                // Once set, this flag stays true for the rest of the loop.
                var hasUnderspecifiedFunctionMock = false;
                foreach (var mockCall in mockCalls) {
                    // GetArgumentExpression throws if the call has no parameter named mockeeFn or
                    // mockFn.
                    var mockeeFns =
                        CheckArgumentAndReturnFunctionDeclarations(GetArgumentExpression(mockCall.CallExpression, "mockeeFn"), functionLookup).ToArray();
                    var mockFns =
                        CheckArgumentAndReturnFunctionDeclarations(GetArgumentExpression(mockCall.CallExpression, "mockFn"), functionLookup).ToArray();

                    // An unresolved argument has already been reported inside
                    // CheckArgumentAndReturnFunctionDeclarations, so the call is only flagged here
                    // and skipped.
                    if (!mockFns.Any() || !mockeeFns.Any()) {
                        hasUnderspecifiedFunctionMock = true;
                        continue;
                    }

                    // Check if function signatures match
                    var difference =
                        mockeeFns.Select(CreateSignatureComparable).Except(
                            mockFns.Select(CreateSignatureComparable)).Select((m) => m.Payload)
                            .ToArray();
                    // Difference holds the mockee overloads left over by Except; if none of them
                    // found a mock overload, the mock cannot work at all.
                    if (difference.Length == mockeeFns.Length) {
                        ReportDiagnostic(mockCall.CallExpression.Location,
                            $"There are no mock functions matching the corresponding mockee signature", DiagnosticSeverity.Error, "AxUnit.MissingMockFunction");
                        continue;
                    }

                    // Some overloads are matched, so only a warning is given: with 3 mockee
                    // overloads and 1 left over, the count is neither 0 nor 3.
                    if (difference.Any()) {
                        ReportDiagnostic(mockCall.CallExpression.Location,
                            $"Not all of mockee function overloads have corresponding overload of mock function", DiagnosticSeverity.Warning, "AxUnit.MissingMockFunction" );
                    }

                    // Only the first resolved declaration of each argument is used for the kind
                    // check.
                    if(!IsMockableAgainst(mockeeFns, mockFns)) {
                        ReportDiagnostic(
                            mockCall.CallExpression.Location,
                            $"Mockee and mock function should be of the same kind (FB <<==>> FB, FC <<==>> FC or Method[Prototpye] <<==>> Method)",
                            DiagnosticSeverity.Error, "AxUnit.NotSupported");
                    }

                    var caller = mockCall.Function;
                    // A method mock is valid only if its enclosing scope has the same fully
                    // qualified name as the scope of the POU containing the Mock call.
                    if (mockFns.First().Kind == DeclarationKind.Method &&
                        mockFns.First().LocalScope.Parent.FullyQualifiedName != caller.LocalScope.Parent.FullyQualifiedName
                    ) {
                        ReportDiagnostic(
                            mockCall.CallExpression.Location,
                            $"Mock function '{mockFns.First().Name}' must be part of the calling testfixture class '{caller.LocalScope.Parent.FullyQualifiedNameExcludingInternals}'",
                            DiagnosticSeverity.Error, "AxUnit.NotSupported");
                    }

                    // Each iteration before the first underspecified mock sets the value again
                    // from all mock calls, so the last such iteration decides what Result holds.
                    if (!hasUnderspecifiedFunctionMock) {
                        Result.SetValue(CreateMockFunctionDeclarations(mockCalls.Select((ce) => ce.CallExpression), functionLookup));
                    }
                }
            }

            private static bool IsMockableAgainst(IReadOnlyList<IPouDeclaration> mockeeFns,
                IReadOnlyList<IPouDeclaration> mockFns) {
                // An interface method prototype can only be mocked by a concrete method; any other
                // kind must match exactly.
                switch (mockeeFns[0].Kind) {
                    case DeclarationKind.MethodPrototype:
                        return mockFns[0].Kind == DeclarationKind.Method;
                    default:
                        return mockFns[0].Kind == mockeeFns[0].Kind;
                }
            }

            /// <summary>
            /// Follows the member side of member accesses down to the last identifier: for a.b.c
            /// this gives c; any other expression gives null.
            /// </summary>
            private ISemanticIdentifierAccess TryGetIdentifierAccess(ISemanticExpression root) {
                if (root is ISemanticIdentifierAccess identifier) {
                    return identifier;
                }

                if (root is ISemanticMemberAccessExpression memberAccess) {
                    return TryGetIdentifierAccess(memberAccess.Member);
                }

                return null;
            }
            
            private static IPouDeclaration TryGetPouDeclaration(ISemanticIdentifierAccess identifier) {
                return identifier?.AccessedSymbol.Declaration as IPouDeclaration;
            }
            
            /// <summary>
            /// Accepts either a literal name or ADR of a name or member access, and returns an
            /// empty sequence after reporting whenever neither resolves.
            /// </summary>
            private IEnumerable<IPouDeclaration> CheckArgumentAndReturnFunctionDeclarations(ISemanticExpression argExpression, ILookup<CaseInsensitiveString, IPouDeclaration> functionLookup) {
                if (argExpression is ISemanticConstantExpression assignmentExpression) {
                    // Quotes are stripped so 'MyNs.Foo' looks up MyNs.Foo; ILookup gives an empty
                    // group for an unknown key instead of throwing.
                    var candidateName = assignmentExpression.Text.Replace("'","");
                    var matchingFunction = functionLookup[candidateName];

                    if (matchingFunction.Any()) return matchingFunction;
                    ReportDiagnostic(argExpression.Location, $"Expect name of existing function", DiagnosticSeverity.Error, "AxUnit.LiteralExpected");
                } else if (argExpression is ISemanticUnaryExpression unaryExpression && unaryExpression.Kind == SemanticUnaryExpressionKind.AddressOf) {
                    var pouDeclaration = TryGetPouDeclaration(this.TryGetIdentifierAccess(unaryExpression.Operand));
                    if (pouDeclaration != null) {
                        // This returns the whole lookup group for that name, so every overload of
                        // the addressed POU is included, not just the resolved declaration.
                        return functionLookup[pouDeclaration.FullyQualifiedName];
                    }

                    ReportDiagnostic(argExpression.Location, $"Expect name of existing function", DiagnosticSeverity.Error, "AxUnit.LiteralExpected");
                    
                } else {
                    ReportDiagnostic(argExpression.Location, $"Expect name of function as literal",
                        DiagnosticSeverity.Error, "AxUnit.LiteralExpected");
                }

                return Enumerable.Empty<IFunctionDeclaration>();
            }

            private static IEnumerable<ISemanticCallExpression> ExtractSemanticCallExpressions(
                ISemanticNode functionDeclaration) {
                // Flatten also takes in nested nodes, so calls inside expressions and statements
                // count as well.
                return functionDeclaration.Flatten().OfType<ISemanticCallExpression>();
            }

            private static ISemanticExpression GetArgumentExpression(ISemanticCallExpression callExpressions,
                string paramName) {
                // The comparison is case-sensitive, unlike the function lookup.
                return callExpressions.ParameterList.First((p) => p.Parameter.Name == paramName).Argument;
            }

            /// <summary>
            /// The signature key is the return type name, if there is one, followed by relevant
            /// parameters sorted by lowercase name. For example, inputs B:BOOL and a:INT give
            /// "a:&lt;INT name&gt;:VarInput" before "b:&lt;BOOL name&gt;:VarInput", so neither
            /// declaration order nor name case matters. The declaration travels along as the
            /// payload.
            /// </summary>
            private static EnumerableComparable<IPouDeclaration> CreateSignatureComparable(IPouDeclaration func) {
                return new EnumerableComparable<IPouDeclaration>(
                    (func.ReturnTypeAccess == null ? Array.Empty<object>() : new object[] {func.ReturnTypeAccess.Type.FullyQualifiedName })
                    .Concat(
                        func.Variables.Where(IsRelevantSection).OrderBy(v => v.Name.ToLowerInvariant()).Select(
                            v => $"{v.Name.ToLowerInvariant()}:{v.Type.FullyQualifiedName}:{v.Section.ToString()}")
                    ),
                    func
                );
            }

            /// <summary>
            /// Local, temporary and other sections do not count towards a signature.
            /// </summary>
            private static bool IsRelevantSection(IVariableDeclaration variable) {
                return variable.Section == Section.VarInput ||
                       variable.Section == Section.Output ||
                       variable.Section == Section.VarInOut ||
                       variable.Section == Section.InputDecl;
            }
            
            private static bool IsFbDirectPassingParameter(IVariableDeclaration variable) {
                return variable.Section == Section.VarInOut;
            }
        }

        /// <summary>
        /// Each tree gets a separate Verifier.
        /// </summary>
        public IAnalyzerRule Create(ISemanticTree tree, ReportDiagnostic diagnosticSink, IAxUnitAnalyzerResult result) {
            return new Verifier(tree, diagnosticSink, result);
        }

        /// <summary>
        /// Each access returns a new factory instance.
        /// </summary>
        public static IAnalyzerRuleFactory Instance => new MockingRules();
    }
}
