/*
 * Records whether one diagnostic step passed.
 */
namespace ValbeTro.App.Models;

public class DiagnosticStep
{
    public bool Passed { get; set; }
}
