/*
 * Lower-cases the text with the invariant culture when constructed, so equality and hashing ignore
 * case, for example when used as a dictionary key. Converting back to string yields the
 * lower-cased text.
 */
namespace AxUnit.Analyzer.Rules
{
	internal class CaseInsensitiveString
	{
		private readonly string Orig;

		public CaseInsensitiveString(string orig)
		{
			Orig = orig.ToLowerInvariant();
		}

		public override bool Equals(object obj)
		{
			if (obj is CaseInsensitiveString other)
				return Orig.Equals(other.Orig);
			return false;
		}

		public override int GetHashCode()
		{
			return Orig.GetHashCode();
		}

		public static implicit operator string(CaseInsensitiveString cs) => cs.Orig;
		public static implicit operator CaseInsensitiveString(string orig) => new CaseInsensitiveString(orig);
	}
}
