/*
 * Tests the suggestion that holds the panel's proposals: when its tip shows, how the selected
 * index wraps, lookup by completion, clearing on accept, and which updates dismiss the session.
 * The fixture makes three proposals, c0 to c2, all inserting at the end of "abc". They are built
 * through the proposal helper of CompletionAndProposalTests.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Moq;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class PanelSuggestionTests
    {
        /// <summary>
        /// Each completion's Uuid is its index, so every completion is distinct.
        /// </summary>
        private static readonly Completion[] Completions = Enumerable.Range(0, 3)
            .Select(i => new Completion("c" + i, new Range(new Position(0, 0), new Position(0, 3)), "c" + i, new Position(0, 3), i.ToString()))
            .ToArray();

        private static PanelSuggestion SuggestionWithProposals()
        {
            var caret = new VirtualSnapshotPoint(new TextModel("abc").Current, 3);
            var suggestion = new PanelSuggestion(null);
            suggestion.UpdateProposals(Completions.Select(c => CompletionAndProposalTests.Proposal(caret, c.DisplayText, c)).ToList());
            return suggestion;
        }

        [Fact]
        public void TipShowsWhenTheShortcutWasNeverOrNotRecentlyPressed()
        {
            // The constructor takes the time the shortcut was last pressed. Null or eight days ago
            // shows the tip; six days ago does not.
            Assert.Equal(TipStyle.AlwaysShowTip, new PanelSuggestion(null).TipStyle);
            Assert.Equal(TipStyle.AlwaysShowTip, new PanelSuggestion(DateTimeOffset.UtcNow.AddDays(-8)).TipStyle);
            Assert.Equal(TipStyle.NeverShowTip, new PanelSuggestion(DateTimeOffset.UtcNow.AddDays(-6)).TipStyle);
        }

        [Fact]
        public void MoveIndexWrapsBothWays()
        {
            var suggestion = SuggestionWithProposals();

            // Starting at index 0, moving back wraps to 2, moving forward from 2 wraps to 0, and
            // one more step gives 1.
            Assert.Equal(2, suggestion.MoveIndex(forward: false));
            Assert.Equal(0, suggestion.MoveIndex(forward: true));
            Assert.Equal(1, suggestion.MoveIndex(forward: true));
        }

        [Fact]
        public async Task TryGetProposalFindsOnlyTheGivenCompletionAndNothingAfterAnAccept()
        {
            var suggestion = SuggestionWithProposals();
            var other = new Completion("d", new Range(new Position(0, 0), new Position(0, 3)), "d", new Position(0, 3), "9");

            // Lookup returns the proposal built from that exact completion; a completion never
            // added gives null.
            Assert.Same(Completions[1], suggestion.TryGetProposal(Completions[1]).Completion);
            Assert.Null(suggestion.TryGetProposal(other));

            // Accepting clears the proposals, so a completion found before is no longer found.
            await suggestion.OnAcceptedAsync(null, null, null, ReasonForAccept.AcceptedByCommand, CancellationToken.None);

            Assert.Empty(suggestion.Proposals);
            Assert.Null(suggestion.TryGetProposal(Completions[1]));
        }

        [Fact]
        public async Task ACompletionChangeDismissesWithItsOwnReasonAndOtherUpdatesDoNot()
        {
            var session = new Mock<SuggestionSessionBase>();

            await new PanelSuggestion(null).OnProposalUpdatedAsync(session.Object, null, null, ReasonForUpdate.UpdatedAfterTypeChar, default, null, CancellationToken.None);
            await new PanelSuggestion(null).OnProposalUpdatedAsync(session.Object, null, null, ReasonForUpdate.DivergedAfterCompletionChange, default, null, CancellationToken.None);

            // Across both updates, DismissAsync runs once, for the completion change and with its
            // own reason; a typed character leaves the session open.
            session.Verify(s => s.DismissAsync(It.IsAny<ReasonForDismiss>(), It.IsAny<CancellationToken>()), Times.Once);
            session.Verify(s => s.DismissAsync(ReasonForDismiss.DismissedAfterCompletionChange, It.IsAny<CancellationToken>()));
        }
    }
}
