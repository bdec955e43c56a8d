/*
 * Holds diagnostic steps with summary and recommendation text; AllPassed checks every step and is
 * true when there are none.
 */
namespace ValbeTro.App.Models;

public class DiagnosticResult
{
    public List<DiagnosticStep> Steps { get; set; } = new();
    public bool AllPassed => Steps.TrueForAll(s => s.Passed);
    public string Summary { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
}
