/*
 * Decides, as Revit's failure preprocessor for one transaction, what happens to errors found at
 * commit. When CanUnjoin is set, errors that offer Revit's detach resolution are resolved that way
 * and the commit goes on. Any other error is recorded in LastError and the transaction rolls back.
 * Attach must run before the transaction commits so that its failures reach PreprocessFailures.
 * ResolvedSummary collects the unjoined element ids across calls.
 */
using System.Linq;
using Autodesk.Revit.DB;
using WindowGeometry;

namespace App.Commands
{
    /// <summary>Handles errors Revit reports at commit: unjoins elements
    /// where allowed, otherwise records the error and rolls back.</summary>
    internal sealed class FailureHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Prefix for every log line, naming the caller's operation.
        /// </summary>
        private readonly string context;
        /// <summary>
        /// Counts calls that resolved at least one error; once it reaches 3, errors are rolled back
        /// instead of unjoined.
        /// </summary>
        private int unjoinRounds;

        public FailureHandler(string context)
        {
            this.context = context;
        }

        public string LastError { get; private set; }

        public bool CanUnjoin { get; set; }

        public string ResolvedSummary { get; private set; } = "";

        public void Attach(Transaction transaction)
        {
            FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(this);
            transaction.SetFailureHandlingOptions(options);
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool resolved = false;
            foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
            {
                // Warnings and other non-error severities are passed over; if nothing was resolved
                // the result is Continue.
                if (message.GetSeverity() == FailureSeverity.Error)
                {
                    // An error already resolved earlier in this loop does not stop a later,
                    // unresolvable error from rolling back the whole transaction.
                    if (CanUnjoin && unjoinRounds < 3 && message.HasResolutionOfType(FailureResolutionType.DetachElements))
                    {
                        string ids = string.Join(", ", message.GetFailingElementIds()
                            .Concat(message.GetAdditionalElementIds())
                            .Distinct()
                            .Select(id => id.ToString()));
                        message.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                        accessor.ResolveFailure(message);
                        // Rounds are joined with "; " and ids within a round with ", ", e.g. "12,
                        // 15; 40".
                        ResolvedSummary = (ResolvedSummary == "" ? "" : ResolvedSummary + "; ") + ids;
                        Log.Info(context + ": Revit reported an error at commit: " + message.GetDescriptionText() + " Unjoined (Revit's own fix): elements " + ids);
                        resolved = true;
                    }
                    else
                    {
                        LastError = message.GetDescriptionText();
                        Log.Info(context + ": Revit reported an error at commit: " + LastError);
                        // Returns at the first unresolvable error, so later messages are not
                        // examined.
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
            }
            if (resolved)
            {
                unjoinRounds++;
                return FailureProcessingResult.ProceedWithCommit;
            }
            return FailureProcessingResult.Continue;
        }
    }
}
