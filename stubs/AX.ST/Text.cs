// Stands in for the maker's Structured Text compiler (AX.*): source text, locations, diagnostics and the analyzer contract.
using System;

namespace AX.Text
{
    public sealed class StringText
    {
        public StringText(string text, string filename)
        {
            Text = text;
            Filename = filename;
        }

        public string Text { get; }

        public string Filename { get; }

        public LinePosition GetLinePosition(int offset)
        {
            int line = 0;
            int lineStart = 0;
            for (int i = 0; i < offset && i < Text.Length; i++)
            {
                if (Text[i] == '\n')
                {
                    line++;
                    lineStart = i + 1;
                }
            }
            return new LinePosition(line, offset - lineStart);
        }
    }

    public readonly record struct LinePosition(int Line, int Character);

    public readonly record struct FileLinePositionSpan(string Filename, LinePosition StartLinePosition, LinePosition EndLinePosition);

    public abstract record Location
    {
        public abstract FileLinePositionSpan GetLineSpan();
    }

    public sealed record SourceLocation(StringText SourceText, int Start, int Length) : Location
    {
        public override FileLinePositionSpan GetLineSpan()
        {
            return new FileLinePositionSpan(SourceText.Filename, SourceText.GetLinePosition(Start), SourceText.GetLinePosition(Start + Length));
        }

        public SourceLocation To(SourceLocation end)
        {
            return this with { Length = end.Start + end.Length - Start };
        }
    }
}

namespace AX.Text.Diagnostics
{
    public enum DiagnosticSeverity
    {
        Error,
        Warning,
    }

    public sealed class Diagnostic
    {
        public Diagnostic(AX.Text.Location location, string message, DiagnosticSeverity severity, string diagnosticCode, object[] arguments)
        {
            Location = location;
            Message = message;
            Severity = severity;
            DiagnosticCode = diagnosticCode;
            Arguments = arguments ?? Array.Empty<object>();
        }

        public AX.Text.Location Location { get; }

        public string Message { get; }

        public DiagnosticSeverity Severity { get; }

        public string DiagnosticCode { get; }

        public object[] Arguments { get; }
    }
}

namespace AX.Text.Analyzer
{
    public interface IServiceRegistry
    {
    }

    public interface IAnalyzerWithResult
    {
        string ResultName { get; }

        object AnalyzerResult();
    }
}
