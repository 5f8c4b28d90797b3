/*
 * A Revit failure preprocessor that deletes every warning, then logs and resolves the failures
 * that remain so the transaction commits. When none remain, it lets processing continue.
 */
using Autodesk.Revit.DB;

namespace Finch.Revit
{
    public class FinchFailureHandling : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            // Warnings are deleted first, so only the remaining failures are logged and resolved
            // below.
            failures.DeleteAllWarnings();
            
            var failureMessages = failures.GetFailureMessages();
            if (failureMessages.Count > 0)
            {
                foreach (var failure in failureMessages)
                {
                    LogHelper.Debug(failure.GetDescriptionText());
                }
                failures.ResolveFailures(failureMessages);
                return FailureProcessingResult.ProceedWithCommit;
            }

            return FailureProcessingResult.Continue; 
        }
    }
}
