/*
 * Callback signature for reporting a diagnostic by location, message, severity and code.
 */
using AX.Text;
using AX.Text.Diagnostics;

namespace AxUnit.Analyzer
{
    internal delegate void ReportDiagnostic(
        Location location,
        string message,
        DiagnosticSeverity severity,
        string diagnosticCode);
}
