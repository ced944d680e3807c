/*
 * Implements Revit's commit-time failure hook: the first error-severity message is kept and the
 * transaction is rolled back, while warnings alone let the commit go on.
 */
using Autodesk.Revit.DB;
using WindowGeometry;

namespace App.Commands;

/// <summary>Rolls a commit back on the first error Revit reports and keeps its text.</summary>
internal sealed class FailureCommitPreprocessor : IFailuresPreprocessor
{
    private string? failureDescription;

    /// <summary>
    /// Stays null until PreprocessFailures meets an error, so callers read it after Commit returns
    /// something other than Committed.
    /// </summary>
    public string? GetFailureDescription() => failureDescription;

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach (var message in accessor.GetFailureMessages())
        {
            if (message.GetSeverity() == FailureSeverity.Error)
            {
                failureDescription = message.GetDescriptionText();
                Log.Info("Filter Point: Revit reported an error at commit: " + failureDescription);
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }
        return FailureProcessingResult.Continue;
    }
}
