/*
 * Keeps the panel proposals for one editor view and shows them through the editor's suggestion
 * session. UpdateProposals replaces the whole list, and proposals are looked up by their
 * completion. DisplayProposal either shows a proposal in this object's session or, when another
 * suggestion is on screen, stores a display callback and sends Escape. The callback then runs when
 * the dismissal is reported through OnDismissedAsync. Both the session and the pending callback
 * are taken with Interlocked.Exchange, so each is consumed once, and the session is also cleared
 * on accept and dismiss.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GitHub.Evvira.Authentication.ContactUs;
using static GitHub.Evvira.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using ReasonForDismiss = Microsoft.VisualStudio.Language.Suggestions.ReasonForDismiss;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace GitHub.Evvira
{
    internal class PanelSuggestion : SuggestionBase
    {
        /// <summary>
        /// Replaced as a whole rather than edited; it starts empty so counts and lookups work
        /// before any update.
        /// </summary>
        internal IReadOnlyList<CompletionAndProposal> Proposals = Array.Empty<CompletionAndProposal>();
        public SuggestionSessionBase _session;
        /// <summary>
        /// Position of the proposal last reached by cycling; MoveIndex keeps it inside the list.
        /// </summary>
        private int _index;
        private Func<CancellationToken, Task> _onDismissed;

        internal PanelSuggestion(DateTimeOffset? lastPressedShortcutDate)
        {
            TipStyle = TipStyleShouldAlwaysShowTip(lastPressedShortcutDate) ? TipStyle.AlwaysShowTip : TipStyle.NeverShowTip;
        }

        /// <summary>
        /// The tip is shown when no shortcut press was ever recorded, or when the last press is
        /// more than Constants.TotalDaysToAlwaysShowSuggestionTip days old; a recent press hides
        /// it. The constructor fixes the result for the object's lifetime.
        /// </summary>
        internal static bool TipStyleShouldAlwaysShowTip(DateTimeOffset? lastPressedShortcutDate)
        {
            if (lastPressedShortcutDate == null)
            {
                return true;
            }

            var timeElapsed = DateTimeOffset.UtcNow.Subtract(lastPressedShortcutDate.Value);
            return timeElapsed.TotalDays > Constants.TotalDaysToAlwaysShowSuggestionTip;
        }

        internal void UpdateProposals(IReadOnlyList<CompletionAndProposal> proposals)
        {
            this.Proposals = proposals;
        }

        internal CompletionAndProposal TryGetProposal(Completion completion)
        {
            // Returns the first proposal built from this completion, or null when none matches.
            return this.Proposals.FirstOrDefault(p => p.Completion == completion);
        }

        internal Task DismissAsync()
        {
            // Taking the session out atomically means concurrent callers dismiss it at most once.
            // The dismissal uses the shell shutdown token instead of a caller's token.
            if (Interlocked.Exchange(ref this._session, null) is { } session)
            {
                return session.DismissAsync(ReasonForDismiss.DismissedBySession, VsShellUtilities.ShutdownToken);
            }
            return Task.CompletedTask;
        }

        internal async Task OnDismissedAsync(CancellationToken cancellation)
        {
            // Runs the callback stored by DisplayProposal once; later dismissals find null and do
            // nothing.
            if (Interlocked.Exchange(ref this._onDismissed, null) is { } onDismissed)
            {
                await onDismissed(cancellation);
            }
        }

        internal async Task<bool> TryDisplayCompletion(Completion completion, IOleCommandTarget viewCommandTarget, SuggestionManagerBase manager, CancellationToken cancellation)
        {
            var proposal = this.TryGetProposal(completion);
            if (proposal != null)
            {
                await DisplayProposal(proposal, viewCommandTarget, manager, cancellation);
            }

            return proposal != null;
        }

        internal static async Task SimulateUserPressingEscape(IOleCommandTarget viewCommandTarget, CancellationToken cancellation)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            Guid commandGroup = VSConstants.VSStd2K;
            viewCommandTarget.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.CANCEL, 0, IntPtr.Zero, IntPtr.Zero);
        }

        internal async Task DisplayProposal(CompletionAndProposal proposal, IOleCommandTarget viewCommandTarget, SuggestionManagerBase manager, CancellationToken cancellation)
        {
            // The provider passes a command target only while some suggestion is displayed. With
            // that target and no session here, the other suggestion must go first: Escape
            // dismisses it, and the stored callback shows this proposal once the dismissal
            // arrives. Otherwise the proposal goes straight into the open session or a new one.
            if (this._session is null && viewCommandTarget is not null)
            {
                this._onDismissed = c => this.DisplayAsync(proposal, manager, c);
                await SimulateUserPressingEscape(viewCommandTarget, cancellation);
            }
            else
            {
                await this.DisplayAsync(proposal, manager, cancellation);
            }
        }

        private async Task DisplayAsync(CompletionAndProposal proposal, SuggestionManagerBase manager, CancellationToken cancellation)
        {
            // Reuses the open session or asks the manager for one; if the manager returns null,
            // nothing is shown.
            var session = this._session;
            if (session is null)
            {
                session = this._session = await manager.TryDisplaySuggestionAsync(this, VsShellUtilities.ShutdownToken);
            }
            if (session is not null)
            {
                await session.DisplayProposalAsync(proposal, cancellation);
            }
        }

        internal bool AcceptCompletion()
        {
            ThreadHelper.ThrowIfNotOnUIThread("AcceptCompletion");
            if (this._session is not { } session)
            {
                return false;
            }

            // Looks up a non-public instance method named CommitGrayText on the session's runtime
            // type and calls it with no arguments when it exists. Otherwise it falls back to the
            // public CommitSuggestion(true). The method returns false only when no session is
            // open.
            var commit = session.GetType().GetMethod("CommitGrayText", BindingFlags.NonPublic | BindingFlags.Instance);
            if (commit != null)
            {
                commit.Invoke(session, Array.Empty<object>());
            }
            else
            {
                session.CommitSuggestion(true);
            }

            return true;
        }

        public override TipStyle TipStyle { get; }

        public override EditDisplayStyle EditStyle => EditDisplayStyle.GrayText | EditDisplayStyle.ExtentHighlight;

        public override bool HasMultipleSuggestions => this.Proposals.Count > 1;

        public override event PropertyChangedEventHandler PropertyChanged
        {
            // Handlers are dropped, so subscribers never receive a property change.
            add { }
            remove { }
        }

        public override Task OnAcceptedAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, ReasonForAccept reason, CancellationToken cancel)
        {
            // Accepting clears the proposals and the session, so the next display opens a new
            // session.
            this.Proposals = Array.Empty<CompletionAndProposal>();
            this._session = null;
            return Task.CompletedTask;
        }

        public override Task OnChangeProposalAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, bool forward, CancellationToken cancel)
        {
            // Cycling does nothing without an open session.
            return this._session is null ? Task.CompletedTask : this._session.DisplayProposalAsync(Proposals[MoveIndex(forward)], cancel);
        }

        internal int MoveIndex(bool forward)
        {
            // Adding Count keeps the sum non-negative before the modulo, so stepping back wraps
            // around. With 3 proposals, going backward from index 0 gives (0 + 3 - 1) % 3 = 2, and
            // going forward from 2 gives 0.
            this._index = (this._index + this.Proposals.Count + (forward ? 1 : -1)) % this.Proposals.Count;
            return this._index;
        }

        public override Task OnDismissedAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, ReasonForDismiss reason, CancellationToken cancel)
        {
            // Only forgets the session; the deferred display callback runs through the provider's
            // SuggestionDismissedAsync, not here.
            this._session = null;
            return Task.CompletedTask;
        }

        public override async Task OnProposalUpdatedAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, Microsoft.VisualStudio.Language.Suggestions.ReasonForUpdate reason, VirtualSnapshotPoint caret, CompletionState completionState, CancellationToken cancel)
        {
            // Moving the selection with the keyboard ends the suggestion. Each diverged reason has
            // a dismiss reason of the same value, so the cast passes the update's own reason on.
            if (reason.HasFlag(Microsoft.VisualStudio.Language.Suggestions.ReasonForUpdate.DivergedAfterCompletionChange))
            {
                await session.DismissAsync((ReasonForDismiss)reason, cancel);
            }
        }
    }
}
