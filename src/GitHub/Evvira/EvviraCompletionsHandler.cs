/*
 * Filters raw completions for one caret position by running each through
 * EvviraCompletionUtilities.TruncateAndValidateCompletion, then dropping any whose final text
 * equals one already kept.
 */
using static GitHub.Evvira.Diagnostics;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text.Adornments;

namespace GitHub.Evvira
{
    /// <summary>
    /// Handles filtering of completions.
    /// </summary>
    internal class EvviraCompletionsHandler
    {
        /// <summary>
        /// Filter out invalid/duplicate completions, and truncate overlapping cases.
        /// </summary>
        public static IReadOnlyList<Completion> FilterCompletions(
            SnapshotPoint caretPosition,
            CompletionState completionState,
            IReadOnlyList<Completion> completions)
        {
            var validCompletions = new List<Completion>();

            foreach (var completion in completions)
            {
                var truncatedCompletion = EvviraCompletionUtilities.TruncateAndValidateCompletion(caretPosition, completionState, completion);
                // Duplicates are judged on the sanitized text rather than the raw text, so the
                // first survivor wins and input order is preserved.
                if (truncatedCompletion != null && !validCompletions.Any(c => c.Text == truncatedCompletion.Text))
                {
                    validCompletions.Add(truncatedCompletion);
                }
            }

            return validCompletions;
        }
    }
}
