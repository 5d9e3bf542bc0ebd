/*
 * Pairs a Completion with an optional error message, and counts as valid only when that error is
 * null.
 */
namespace GitHub.Evvira.CSharpFilters;

internal record CompletionAnalysisResult(Completion Completion, string? Error)
{
    internal bool IsValid => Error is null;
}
