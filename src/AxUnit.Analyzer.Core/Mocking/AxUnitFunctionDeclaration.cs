using System;
using System.Collections.Generic;
using System.Linq;

namespace AxUnit.Analyzer.Mocking
{
    public class AxUnitFunctionDeclaration : IAxUnitFunctionDeclaration
    {
        /// <summary>
        /// Cached canonical sequence shared by Equals and GetHashCode, so equal declarations hash
        /// alike.
        /// </summary>
        private readonly EnumerableComparable Comparable;

        // "inline" Pragma declaration
        public AxUnitFunctionDeclaration(
            string name,
            string returnTypeName,
            params (string name, string type)[] parameters)
        {
            this.Name = name;
            ReturnTypeName = returnTypeName;
            Parameters = ParseParameters(parameters).ToArray();

            // Must run last, because CreateComparable reads Name, ReturnTypeName and Parameters,
            // which are set above.
            Comparable = CreateComparable(this);
        }

        private static List<(string name, string type)> ParseParameters(
            (string name, string type)[] parameters
        )
        {
            List<(string name, string type)> result = new List<(string name, string type)>();
            // Sorting by name keeps the canonical form independent of argument order; the sort
            // uses the default string comparer, and duplicate names keep their input order.
            foreach (var param in parameters.OrderBy((p) => p.name))
            {
                var name = param.name;
                var type = param.type;
                // The name test is case-sensitive, while the REF_TO test upper-cases the type
                // first.
                if (param.name.Equals("this"))
                {
                    // Word "This" must be included, because it is mandatory in inline-pragmas
                    if (param.type.ToUpper().StartsWith("REF_TO"))
                    {
                        // Drops the prefix plus one space, e.g. ("this", "REF_TO MyFb") becomes
                        // ("this", "MyFb").
                        type = param.type.Remove(0, "REF_TO ".Length);
                    }
                }
                result.Add((name, type));
            }
            return result;
        }

        private static EnumerableComparable CreateComparable(
            IAxUnitFunctionDeclaration functionDeclaration
        )
        {
            // A null return type is left out rather than stored, e.g. Name "Foo", no return type
            // and parameters (b, INT), (a, BOOL) yield foo, a, bool, b, int.
            string[] items = functionDeclaration.ReturnTypeName == null
                ? new string[] { functionDeclaration.Name }
                : new string[] { functionDeclaration.Name, functionDeclaration.ReturnTypeName };
            // The parameter names are __NOT__ sorted here.
            IEnumerable<string> canonicalForm = items
                .Concat(functionDeclaration.Parameters.SelectMany((p) => new string[] { p.name, p.type }))
                .Select((v) => v.ToLowerInvariant());
            return new EnumerableComparable(canonicalForm);
        }

        public string Name { get; }
        public string ReturnTypeName { get; }
        public IEnumerable<(string name, string type)> Parameters { get; }

        /// <summary>
        /// Derived from the canonical form, so it agrees with Equals.
        /// </summary>
        public override int GetHashCode() => Comparable.GetHashCode();

        public bool Equals(IAxUnitFunctionDeclaration other)
        {
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }
            // For the same class, the cached forms are reused instead of being rebuilt.
            if (other is AxUnitFunctionDeclaration otherDeclaration)
            {
                return Comparable.Equals(otherDeclaration.Comparable);
            }
            // Other implementations are canonicalized on the fly in whatever parameter order they
            // expose, since this class never sorted them.
            return Comparable.Equals(CreateComparable(other));
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a declaration, including null, is unequal.
            if (obj is IAxUnitFunctionDeclaration otherDeclaration)
            {
                return Equals(otherDeclaration);
            }
            return false;
        }
    }
}
