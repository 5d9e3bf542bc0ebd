using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GitHub.Evvira.CSharpFilters;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;

namespace GitHub.Evvira.Completions
{
    /// <summary>
    /// Exported through MEF as the single implementation of ISemanticPredictionAnalyzer.
    /// </summary>
    [Export(typeof(ISemanticPredictionAnalyzer))]
    internal class SemanticPredictionAnalyzer : ISemanticPredictionAnalyzer
    {
        /// <summary>
        /// Shared across calls, which is fine because the filter sets are only read after
        /// construction.
        /// </summary>
        private readonly RoslynAllowlistFilters RoslynFilters = new RoslynAllowlistFilters();
        private readonly ImmutableList<CompletionAnalysisResult> EmptyResults = ImmutableList.Create<CompletionAnalysisResult>();

        public async Task<SemanticModelResult> AnalyzeAsync(SnapshotPoint position, Completion[] completions, CancellationToken cancellationToken)
        {
            // Only the first Roslyn document tied to the buffer is used. Buffers with no document,
            // such as non-C# files, return no results.
            var originalDocument = position.Snapshot.TextBuffer.GetRelatedDocuments().FirstOrDefault();

            if (originalDocument == null)
            {
                var reason = "Couldn't get related document for buffer.";
                return new SemanticModelResult(this.EmptyResults, reason);
            }

            // Diagnostics for the unmodified document are started here so they compute while the
            // position check below runs. They are awaited only once, before any completion is
            // analyzed.
            var diagnosticsForOriginalDocTask = ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                // switch to a background thread to run the semantic analysis
                await TaskScheduler.Default;

                // GetDiagnostics may be an expensive operation
                var semanticModel = await originalDocument.GetSemanticModelAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Returns null when no semantic model is available. The caller then treats this as
                // an empty baseline, which can reject completions over errors the document already
                // had.
                return semanticModel?.GetDiagnostics(null, cancellationToken);
            });

            var code = position.Snapshot.AsText();

            // The position can be past the end of the text when the snapshot and its text
            // disagree. Replacing a span there would throw.
            if (position.Position > code.Length)
            {
                var reason = string.Format("Prediction position {0} is outside of the document (length {1}).", position.Position, code.Length);
                return new SemanticModelResult(this.EmptyResults, reason);
            }

            var results = new List<CompletionAnalysisResult>();
            var originalDocDiagnostics = await diagnosticsForOriginalDocTask;

            foreach (var completion in completions)
            {
                // Completions are analyzed one after another, and each compiles its own copy of
                // the document.
                results.Add(await AnalyzeCompletionAsync(position, completion, originalDocument, originalDocDiagnostics ?? ImmutableArray<Diagnostic>.Empty, code, cancellationToken));
            }

            return new SemanticModelResult(results.ToImmutableList(), null);
        }

        private async Task<CompletionAnalysisResult> AnalyzeCompletionAsync(
            SnapshotPoint position,
            Completion completion,
            Microsoft.CodeAnalysis.Document originalDocument,
            ImmutableArray<Diagnostic> originalDocDiagnostics,
            SourceText code,
            CancellationToken cancellationToken)
        {
            // construct a document with modified text to analyze
            var predictionString = completion.Text;
            // The suggestion is the whole line as it reads with it, so the whole caret line is
            // replaced. For example, with the line running from 10 to 25, the span (10, 15) is
            // overwritten.
            var lineStart = position.GetContainingLine().Start.Position;
            var remainingLineSpan = new TextSpan(lineStart, position.GetContainingLine().Length);

            // remove the line prefix and the current content
            var newText = code.Replace(remainingLineSpan, predictionString);
            cancellationToken.ThrowIfCancellationRequested();

            var changedDocument = originalDocument.WithText(newText);

            if (changedDocument == null)
            {
                var reason = "Couldn't get semantic model document";
                return new CompletionAnalysisResult(completion, reason);
            }

            // build a semantic model of the changed doc
            cancellationToken.ThrowIfCancellationRequested();
            var semanticModel = await changedDocument.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                var reason = "Couldn't get semantic model";
                return new CompletionAnalysisResult(completion, reason);
            }

            // get the diagnostics from the model
            var predictionSpan = new TextSpan(lineStart, predictionString.Length);
            cancellationToken.ThrowIfCancellationRequested();
            var diagnostics = semanticModel.GetDiagnostics(null, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // count the total number of unique diagnostics in the document
            var documentWithPredictionDiagCounts = new Dictionary<string, int>();
            var onPredictionLineDiagCounts = new Dictionary<string, int>();
            var withinPredictionSpanDiagnostics = new List<Diagnostic>();

            // build a list of the relevant diagnostics, as in those that are within the text from the
            // prediction
            var cursorLineNumber = position.GetContainingLine().LineNumber;

            foreach (var diagnostic in diagnostics)
            {
                // Ignore the following diagnostic on the prediction text and line, as it is an inevitable and
                // unavoidable artifact of the prefix-vs-cursor position offset discrepancy.  In some places, like
                // the parser, we don't always have the right information easily available to do this better, so
                // we just ignore this particular diagnostic type there.
                if (!(diagnostic.Id == "CS1525" && diagnostic.Location.SourceSpan.Length == 0))
                {
                    if (predictionSpan.Contains(diagnostic.Location.SourceSpan))
                    {
                        withinPredictionSpanDiagnostics.Add(diagnostic);
                    }

                    // Only the start line of a diagnostic is compared, so one that starts earlier
                    // and extends onto the cursor line is not counted for the line.
                    if (diagnostic.Location.GetLineSpan().StartLinePosition.Line == cursorLineNumber)
                    {
                        if (onPredictionLineDiagCounts.TryGetValue(diagnostic.Id, out var count))
                        {
                            onPredictionLineDiagCounts[diagnostic.Id] = count + 1;
                        }
                        else
                        {
                            onPredictionLineDiagCounts[diagnostic.Id] = 1;
                        }
                    }
                }

                if (documentWithPredictionDiagCounts.TryGetValue(diagnostic.Id, out var existingDiagCount))
                {
                    documentWithPredictionDiagCounts[diagnostic.Id] = existingDiagCount + 1;
                }
                else
                {
                    documentWithPredictionDiagCounts[diagnostic.Id] = 1;
                }
            }

            // Account for diagnostics in the original document along the prediction line. If we have couldn't get original document diagnostics, we might incorrectly discard otherwise acceptable predictions.
            foreach (var diagnostic in originalDocDiagnostics)
            {
                if (documentWithPredictionDiagCounts.TryGetValue(diagnostic.Id, out var existingDiagCount))
                {
                    var newCount = existingDiagCount - 1;
                    if (newCount > 0)
                    {
                        documentWithPredictionDiagCounts[diagnostic.Id] = newCount;
                    }
                    else
                    {
                        documentWithPredictionDiagCounts.Remove(diagnostic.Id);
                    }
                }
            }

            return RoslynFilters.ApplyFilters(completion, documentWithPredictionDiagCounts, withinPredictionSpanDiagnostics, onPredictionLineDiagCounts);
        }
    }
}
