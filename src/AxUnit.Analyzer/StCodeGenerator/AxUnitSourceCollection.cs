using System.Collections.Generic;
using System.Linq;

namespace AxUnit.Analyzer.StCodeGenerator
{
	/// <summary>
	/// Groups the generated sources: one configuration and program source, one source of function
	/// stubs, and one source per test call.
	/// </summary>
	internal class AxUnitSourceCollection
	{
		public AxUnitTestSource ConfigSection { get; }
		public AxUnitTestSource FunctionDeclaration { get; }
		public List<AxUnitTestSource> TestCalls { get; }

		public List<AxUnitTestSource> CompleteCode { get; }

		internal AxUnitSourceCollection(AxUnitTestSource configSection, AxUnitTestSource functionDeclaration, IEnumerable<AxUnitTestSource> testCalls)
		{
			ConfigSection = configSection;
			FunctionDeclaration = functionDeclaration;
			TestCalls = testCalls.ToList();

			// CompleteCode keeps that order: configuration, then declarations, then the test calls
			// in the order given.
			CompleteCode = new List<AxUnitTestSource>() {
				configSection,
				functionDeclaration
			};

			CompleteCode.AddRange(testCalls);
		}
	}
}
