/*
 * Holds a list of completion analysis results alongside one overall error message.
 */
using System.Collections.Immutable;

namespace GitHub.Evvira.CSharpFilters
{
    internal record SemanticModelResult(
        ImmutableList<CompletionAnalysisResult> AnalysisResults,
        string? Error)
    {
        /// <summary>
        /// Validity looks only at this record's own Error, so entries in AnalysisResults may still
        /// be invalid.
        /// </summary>
        internal bool IsValid => Error is null;
    }
}
