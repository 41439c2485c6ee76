/*
 * Exposes an error flag and generic get and set of values by type parameter.
 */
namespace AxUnit.Analyzer
{
    public interface IAxUnitAnalyzerResult
    {
        bool HasErrors { get; }
        bool TryGetValue<TValue>(out TValue value) where TValue: class;
        void SetValue<TValue>(TValue value);
    }
}
