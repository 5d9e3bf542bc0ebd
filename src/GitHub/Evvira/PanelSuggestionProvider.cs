/*
 * Connects panel completions for one text view to the editor's suggestion UI. UpdateCompletions
 * turns incoming completions into proposals anchored at the caret. DisplayCompletionsAsync and
 * DisplaySelectedCompletionAsync show one of them as gray text through PanelSuggestion.
 * AcceptCompletionAsync reports the acceptance, dismisses the session and writes the text into the
 * buffer. Each of these methods switches to the main thread first, and nothing is shown or
 * accepted unless the provider is registered with a manager and not disabled by the suggestion
 * service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static GitHub.Evvira.Diagnostics;
using GitHub.Evvira.Logging;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Utilities;

namespace GitHub.Evvira
{
    internal class PanelSuggestionProvider : SuggestionProviderBase
    {
        public const string ProviderName = "EvviraPanelSuggestionProvider";
        internal readonly ITextView View;
        internal readonly IOleCommandTarget ViewCommandTarget;
        internal readonly LanguageMapper LanguageMapper;
        internal readonly EvviraProposalSourceProvider EvviraProposalSourceProvider;
        internal readonly ITextDocumentFactoryService TextDocumentFactoryService;
        /// <summary>
        /// Toggled by the suggestion service through EnabledAsync and DisabledAsync.
        /// </summary>
        private bool _enabled = true;
        /// <summary>
        /// Null until InitializeAsync registers successfully; Enabled stays false while it is null.
        /// </summary>
        internal SuggestionManagerBase Manager;
        private readonly PanelSuggestion _suggestion;

        internal bool IsSuggestionDisplayed => Manager?.IsSuggestionDisplayed ?? false;
        public bool Enabled => _enabled && Manager != null;

        public PanelSuggestionProvider(ITextView view, IOleCommandTarget viewCommandTarget, ITextDocumentFactoryService textDocumentFactoryService, EvviraProposalSourceProvider evviraProposalSourceProvider, LanguageMapper languageMapper, DateTimeOffset? lastPressedShortcutDate)
        {
            this.View = view;
            this.LanguageMapper = languageMapper;
            this.EvviraProposalSourceProvider = evviraProposalSourceProvider;
            this.TextDocumentFactoryService = textDocumentFactoryService;
            this.ViewCommandTarget = viewCommandTarget;
            this._suggestion = new PanelSuggestion(lastPressedShortcutDate);
        }

        internal async Task InitializeAsync(ITextView view, SuggestionServiceBase suggestionServiceBase, CancellationToken cancellation)
        {
            this.Manager ??= await suggestionServiceBase.TryRegisterProviderAsync(this, view, ProviderName, cancellation);
        }

        internal IOleCommandTarget GetViewCommandTarget()
        {
            // The command target is handed out only while a suggestion is on screen, which tells
            // PanelSuggestion to send Escape before showing its own proposal.
            return this.Manager is { IsSuggestionDisplayed: true } ? ViewCommandTarget : null;
        }

        internal async Task<bool> DisplayCompletionsAsync(CancellationToken cancellation)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            // Always shows the first proposal; false means there was nothing to show.
            if (_suggestion.Proposals.Count > 0)
            {
                await _suggestion.DisplayProposal(_suggestion.Proposals[0], GetViewCommandTarget(), Manager, cancellation);
                return true;
            }

            return false;
        }

        internal async Task UpdateCompletions(IReadOnlyList<Completion> completions, CancellationToken cancellation)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            // An empty list, a disabled provider or a missing registration leaves the previous
            // proposals in place.
            if (this.Enabled && completions.Count > 0)
            {
                Language language = LanguageMapper.GetLanguage(View.TextBuffer.ContentType, new ViewInfo(View, TextDocumentFactoryService).FileExtension);
                // Proposals are anchored at the caret with a zero-length span and start 0, and are
                // flagged as panel completions.
                var proposals = EvviraProposalSource.ProposalsFromCompletions(completions, View.Caret.Position.VirtualBufferPosition, new SnapshotSpan(View.Caret.Position.BufferPosition, 0), completionState: null, language: language, start: 0, isPanelCompletion: true);
                _suggestion.UpdateProposals(proposals);
            }
        }

        internal async Task<bool> DisplaySelectedCompletionAsync(Completion completion, CancellationToken cancellation)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            // Short-circuits, so no display is attempted while disabled; the result is also false
            // when the completion has no matching proposal.
            return this.Enabled && await _suggestion.TryDisplayCompletion(completion, GetViewCommandTarget(), Manager, cancellation);
        }

        internal void InsertCompletionIntoTextBuffer(CompletionAndProposal proposal)
        {
            using (var edit = View.TextBuffer.CreateEdit())
            {
                // The first edit's start point is moved onto the edit's snapshot before the
                // insertion.
                _ = edit.Insert(proposal.Edits[0].Span.Start.TranslateTo(edit.Snapshot, PointTrackingMode.Positive), proposal.GetInsertionText(View.Options));
                _ = edit.Apply();
            }
            // Positive tracking pushes the point past text inserted at it, so the caret lands
            // after the insertion: inserting five characters at position 10 leaves the caret at
            // 15.
            View.Caret.MoveTo(proposal.Edits[0].Span.Start.TranslateTo(View.TextSnapshot, PointTrackingMode.Positive));
        }

        internal async Task SimulateAcceptEvent(CompletionAndProposal proposal)
        {
            this.EvviraProposalSourceProvider.AcceptProposal(proposal);
            await _suggestion.DismissAsync();
        }

        internal async Task<bool> AcceptCompletionAsync(Completion completion, CancellationToken cancellation)
        {
            // Checked before the thread switch, so a disabled provider returns at once.
            if (!this.Enabled)
            {
                return false;
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            var proposal = _suggestion.TryGetProposal(completion);
            if (proposal == null || !proposal.IsValidEdit())
            {
                return false;
            }

            // The acceptance is reported and the open session dismissed before the text goes into
            // the buffer.
            await SimulateAcceptEvent(proposal);
            InsertCompletionIntoTextBuffer(proposal);

            return true;
        }

        public override Task EnabledAsync(CancellationToken cancel)
        {
            _enabled = true;
            return Task.CompletedTask;
        }

        public override Task DisabledAsync(CancellationToken cancel)
        {
            _enabled = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forwards the dismissal, so a display that PanelSuggestion deferred behind an Escape can
        /// now run.
        /// </summary>
        public override Task SuggestionDismissedAsync(CancellationToken cancel) => this._suggestion.OnDismissedAsync(cancel);
    }
}
