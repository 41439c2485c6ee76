/*
 * One generated ST source: a name, its text, and optionally the test data it was produced from,
 * which only test caller sources set.
 */
namespace AxUnit.Analyzer.StCodeGenerator
{
	internal class AxUnitTestSource
	{
		internal string SourceName { get; set; }
		internal string SourceContent { get; set; }
		internal ITestData TestDataRef { get; set; }

		internal AxUnitTestSource(string sourceName, string sourceContent, ITestData testDataRef) : this(sourceName, sourceContent)
		{
			TestDataRef = testDataRef;
		}

		internal AxUnitTestSource(string sourceName, string sourceContent)
		{
			SourceName = sourceName;
			SourceContent = sourceContent;
		}
	}
}
