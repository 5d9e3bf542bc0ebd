/*
 * Tests how a completion becomes an editor proposal: the text it inserts at a caret with virtual
 * spaces, which edits count as valid, how duplicates are found, and when an IntelliSense selection
 * blocks it. The Proposal helper is also used by the panel suggestion tests. It wraps one edit
 * around a completion through TryCreateProposal, using an empty span at the caret unless a span is
 * given.
 */
using System;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Moq;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class CompletionAndProposalTests
    {
        private static readonly Completion AnyCompletion = new Completion("x", new Range(new Position(0, 0), new Position(0, 0)), "x", new Position(0, 0), "1");

        internal static CompletionAndProposal Proposal(VirtualSnapshotPoint caret, string text, Completion completion = null, Span? span = null)
        {
            var edit = new ProposedEdit(new SnapshotSpan(caret.Position.Snapshot, span ?? new Span(caret.Position, 0)), text);
            return CompletionAndProposal.TryCreateProposal(completion ?? AnyCompletion, null, new[] { edit }, caret);
        }

        /// <summary>
        /// First case: four virtual spaces lead the text, and the document's "\n" replaces "\r\n".
        /// Second case: the document's "\r\n" replaces "\n". Third case: the document has no line
        /// break, so the editor's new-line option, mocked as U+2028, is used.
        /// </summary>
        [Theory]
        [InlineData("a\nb", 1, 4, "x\r\ny", "    x\ny")]
        [InlineData("a\r\nb", 4, 0, "x\ny", "x\r\ny")]
        [InlineData("a", 1, 0, "x\ny", "x\u2028y")]
        public void InsertionTextTakesVirtualSpacesAndTheDocumentsOwnLineBreak(string document, int position, int virtualSpaces, string insert, string expected)
        {
            var snapshot = new TextModel(document).Current;
            var options = new Mock<IEditorOptions>();
            options.Setup(o => o.GetOptionValue(DefaultOptions.NewLineCharacterOptionId)).Returns("\u2028");

            var proposal = Proposal(new VirtualSnapshotPoint(new SnapshotPoint(snapshot, position), virtualSpaces), insert);

            Assert.Equal(expected, proposal.GetInsertionText(options.Object));
        }

        [Fact]
        public void OnlyASingleInsertionAtTheCaretIsAValidEdit()
        {
            var caret = new VirtualSnapshotPoint(new TextModel("abc").Current, 3);

            Assert.True(Proposal(caret, "d").IsValidEdit());
            // An empty insertion at offset 0, away from the caret, is not a valid edit.
            Assert.False(Proposal(caret, "d", span: new Span(0, 0)).IsValidEdit());
        }

        [Fact]
        public void TheScopeReachesTheProposal()
        {
            var snapshot = new TextModel("abc").Current;
            var scope = new NormalizedSnapshotSpanCollection(new SnapshotSpan(snapshot, 0, 3));
            var edit = new[] { new ProposedEdit(new SnapshotSpan(snapshot, 3, 0), "d") };

            // The scope given to TryCreateProposal stays on the proposal as the same instance.
            Assert.Same(scope, CompletionAndProposal.TryCreateProposal(AnyCompletion, null, edit, new VirtualSnapshotPoint(snapshot, 3), scope: scope).Scope);
        }

        [Fact]
        public void DuplicatesShareTheirReplacementText()
        {
            var caret = new VirtualSnapshotPoint(new TextModel("abc").Current, 3);

            // Two proposals at one caret are duplicates when their inserted text is equal.
            Assert.True(Proposal(caret, "d").IsDuplicateOf(Proposal(caret, "d")));
            Assert.False(Proposal(caret, "d").IsDuplicateOf(Proposal(caret, "e")));
        }

        [Fact]
        public void AnEditInsideTheIntelliSenseSpanGivesNoProposal()
        {
            var snapshot = new TextModel("Console.Wri").Current;
            var caret = new VirtualSnapshotPoint(snapshot, 11);
            var completionState = new CompletionState("WriteLine", new SnapshotSpan(snapshot, 8, 3), false, null);

            ProposedEdit[] EditAt(int position) => new[] { new ProposedEdit(new SnapshotSpan(snapshot, position, 0), "Line") };

            // The IntelliSense span covers offsets 8 to 11. An edit at 9 lies inside it and yields
            // null, while an edit at 11, the span's end and the caret, still yields a proposal.
            Assert.Null(CompletionAndProposal.TryCreateProposal(AnyCompletion, null, EditAt(9), caret, completionState));
            Assert.NotNull(CompletionAndProposal.TryCreateProposal(AnyCompletion, null, EditAt(11), caret, completionState));
        }
    }
}
