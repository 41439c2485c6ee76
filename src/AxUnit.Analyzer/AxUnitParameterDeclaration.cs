/*
 * Pairs a parameter name with its constant argument expression and the formal type that argument
 * is passed to. It exposes the argument's text, raw bytes and type, and whether the argument's
 * type differs from the formal type.
 */
using System.Linq;
using AX.ST.Semantic.Model;
using AX.ST.Semantic.Model.Declarations.Types;

namespace AxUnit.Analyzer
{
	public class AxUnitParameterDeclaration
	{
        private ISemanticConstantExpression m_ArgumentExpression;
        private ITypeDeclaration m_FormalTypeParameter;

        public string Name { get; }
        public string ValueText => m_ArgumentExpression.Text;
        public byte[] ArgumentValue => m_ArgumentExpression.GetBytes();
        /// <summary>
        /// True when the constant's type is not equal to the formal parameter's type.
        /// </summary>
        public bool ConvertNeeded => !m_ArgumentExpression.Type.IsEqualType(m_FormalTypeParameter);
        public ITypeDeclaration ArgumentType => m_ArgumentExpression.Type;

        public AxUnitParameterDeclaration(string name, ISemanticConstantExpression argumentExpression, ITypeDeclaration formalTypeParameter)
        {
            Name = name;
            m_ArgumentExpression = argumentExpression;
            m_FormalTypeParameter = formalTypeParameter;
        }

        /// <summary>
        /// Equality compares only the name and the argument's bytes. Neither type takes part, so an
        /// INT and a DINT constant with the same bytes match.
        /// </summary>
        public override bool Equals(object obj)
		{
			if (obj is AxUnitParameterDeclaration other)
			{
				if (!other.Name.Equals(Name))
				    return false;

			    if (!other.ArgumentValue.SequenceEqual(ArgumentValue))
			        return false;

			    return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Sums the hashes of the bytes, which depend only on the name and argument bytes,
			// matching Equals.
			return Name.GetHashCode() + ArgumentValue.Aggregate(0, (r, n) => r + n.GetHashCode());
		}
	}
}
