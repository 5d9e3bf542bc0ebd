using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Controls;
using System.Text;

namespace GitHub.Evvira
{
    /// <summary>
    /// Extends a proposal to include the same element as to what may be present in an autocomplete; either single-string or rich content
    /// </summary>
    public class CompletionAndProposal : Proposal
    {
        public Completion Completion { get; }

        public static CompletionAndProposal TryCreateProposal(Completion completion, string description, IReadOnlyList<ProposedEdit> edits, VirtualSnapshotPoint caret, CompletionState completionState = null, ProposalFlags flags = ProposalFlags.None, Func<bool> commitAction = null, string proposalId = null, string acceptText = null, string nextText = null, NormalizedSnapshotSpanCollection scope = null)
        {
            // Returns null instead of throwing when the edits do not fit the caret and completion
            // state, so callers must check the result.
            if (ValidateEdits(edits, caret, completionState))
            {
                return new CompletionAndProposal(completion, description, edits, caret, completionState, flags, commitAction, proposalId, acceptText, nextText, scope);
            }
            return null;
        }

        protected CompletionAndProposal(Completion completion, string description, IReadOnlyList<ProposedEdit> edits, VirtualSnapshotPoint caret, CompletionState completionState = null, ProposalFlags flags = ProposalFlags.None, Func<bool> commitAction = null, string proposalId = null, string acceptText = null, string nextText = null, NormalizedSnapshotSpanCollection scope = null) :
            base(description, edits, caret, completionState, flags, commitAction, proposalId, acceptText, nextText, scope)
        {
            this.Completion = completion;
        }

        public bool IsValidEdit()
        {
            // Only a single pure insertion at the caret counts; any replaced text or a second edit
            // makes this false.
            return this.Edits.Count == 1 && this.Edits[0].Span == new SnapshotSpan(this.Caret.Position, 0);
        }

        public string GetInsertionText(IEditorOptions options)
        {
            // Note: to appear correctly in the completion window
            // proposals must be phrased as insertions
            string insert = this.Edits[0].ReplacementText;
            // Capacity guesses up to two characters per inserted character, enough room if every
            // break widens from one to two characters.
            StringBuilder buffer = new StringBuilder(this.Caret.VirtualSpaces + insert.Length * 2);
            if (this.Caret.VirtualSpaces > 0)
            {
                buffer.Append(new string(' ', this.Caret.VirtualSpaces));
            }

            for (int i = 0; i < insert.Length;)
            {
                // Any break in the suggestion, whatever its form, is replaced by the document's
                // own break, so "a\nb" becomes "a\r\nb" in a CRLF file.
                int newLine = EvviraCompletionUtilities.LineBreakLength(insert, i);
                if (newLine > 0)
                {
                    // The break comes from the caret line, so every break in one insertion uses
                    // the same text.
                    buffer.Append(GetNewLineBreak(this.Caret.Position.GetContainingLine(), options));
                    i += newLine;
                }
                else
                {
                    buffer.Append(insert[i++]);
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Gets the new line break character(s) to be used when inserting a proposal.
        /// </summary>
        /// <remarks>
        /// Generally proposals are expected to end with the new line character used by the editor settings. The exception is
        /// if the user chooses to continue to type on the current line then the expectation is the current line ending should
        /// be used.
        /// </remarks>
        /// <param name="line">The current caret line.</param>
        /// <param name="options">The editor options for the current ITextBuffer.</param>
        /// <returns>The new line character(s) to be used for a suggested line break.</returns>
        internal static string GetNewLineBreak(ITextSnapshotLine line, IEditorOptions options)
        {
            // Check the line break length, if the length is zero then we are at the end of the document.
            // Otherwise, if the length is greater than zero just use the line breaks on the current line.
            if (line.LineBreakLength > 0)
            {
                // A line with a break can only be the last line if the document ends in a break,
                // so this is its own ending.
                return line.GetLineBreakText();
            }

            // If the document doesn't already end in a new line then try and use the existing line
            // endings of the document. If the document has no line endings just use the value from the
            // editor options.
            var lineNumber = line.LineNumber;
            if (lineNumber > 0)
            {
                // On the last line with no break, the line above shows which ending the document
                // already uses.
                return line.Snapshot.GetLineFromLineNumber(lineNumber - 1).GetLineBreakText();
            }

            // A one-line document without any break falls back to the editor's configured newline.
            return options.GetOptionValue(DefaultOptions.NewLineCharacterOptionId);
        }

        public bool IsDuplicateOf(CompletionAndProposal other)
        {
            // Only the first edit's text is compared, so this assumes both proposals passed
            // IsValidEdit.
            return this.Edits[0].ReplacementText == other.Edits[0].ReplacementText;
        }
    }
}
