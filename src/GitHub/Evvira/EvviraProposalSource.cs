/*
 * Supplies inline completion proposals for a text view by sending the document and caret to a
 * client manager, then turning the returned completions into editor proposals. The constructor
 * registers the document and subscribes to file, content-type and focus events, which keep the
 * language, options and focus state current. RequestProposalsAsync and StartPanelCompletionsAsync
 * share one request token source, so starting either cancels whatever request was still running.
 * An inline request may first fetch a tooltip signature and throttle itself, then retries the
 * remote call when the document version does not match. The result is a lazy collection that asks
 * for cycling alternatives only when the editor wants them.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Language.Proposals;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace GitHub.Evvira
{
    class EvviraProposalSource : ProposalSourceBase
    {
        /// <summary>
        /// Path and LangId are written by RefreshLanguage and the tab settings by RefreshOptions,
        /// each through a `with` copy, so one refresh keeps the other's values.
        /// </summary>
        private record ProviderOptions(string Path = "", string LangId = "", bool DelayExecute = false, bool InsertSpaces = false, int TabSize = 0);

        /// <summary>
        /// Both members null means there is nothing to offer and no retry; a
        /// DocumentVersionMismatch reason is what makes RequestProposalsAsync try again.
        /// </summary>
        private record CompletionsResult(ProposalCollectionBase Completions = null, CancellationReason? CancellationReason = null);

        /// <summary>
        /// Caps the attempts in RequestProposalsAsync: the loop condition is checked after each
        /// mismatch, so retries reaching 3 ends it after three requests in total.
        /// </summary>
        private const int MAX_RETRY_COUNT = 3;
        /// <summary>
        /// Prepended to each completion's Uuid to form the proposal id, giving "cpt" followed by
        /// the Uuid.
        /// </summary>
        internal const string ProposalIdPrefix = "cpt";
        // cspell:disable-next-line
        private const string CompletionsTitle = "Completions";
        private const string CyclingCompletionsTitle = "CyclingCompletions";
        internal const ProposalFlags _disableInIntelliSense = ProposalFlags.DisableInIntelliSense;
        internal const ProposalFlags _formatAfterCommit = ProposalFlags.FormatAfterCommit;
        /// <summary>
        /// Minimum spacing between requests made while a completion state is present; a request 100
        /// ms after the previous one waits the remaining 150 ms.
        /// </summary>
        private readonly TimeSpan _intelliSenseDelay = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Longest wait for the tooltip signature before the request continues without it.
        /// </summary>
        private readonly TimeSpan _signatureTimeOut = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Boxed once, so the same object is passed to the view's property exchange on every
        /// request instead of a new boxed value.
        /// </summary>
        private static readonly object _boxedFalse = false;

        private readonly IWpfTextView _view;
        private readonly EvviraProposalSourceProvider _factory;
        private readonly ITextDocument _document;
        private readonly TooltipRetriever _tooltipRetriever;
        private Language _language;
        private ProviderOptions _options = new ProviderOptions();
        /// <summary>
        /// Linked source of the request now in progress; only UpdateRequestTokenSource replaces it,
        /// cancelling and disposing the one it displaces.
        /// </summary>
        private CancellationTokenSource _requestTokenSource;
        /// <summary>
        /// MinValue makes the first throttle computation strongly negative, so the first request
        /// never waits.
        /// </summary>
        private DateTime _lastRequest = DateTime.MinValue;

        internal EvviraProposalSource(IWpfTextView view, ITextDocument document, EvviraProposalSourceProvider factory, TooltipRetriever tooltipRetriever)
        {
            _view = view;
            _document = document;
            _factory = factory;
            _tooltipRetriever = tooltipRetriever;

            // Registration comes before the focus notification and before any request, because
            // requests return early for untracked documents.
            factory.ClientManager.RegisterDocument(document);

            // GotAggregateFocus does not fire for focus the view already had, so that case is
            // reported here once.
            if (view.HasAggregateFocus)
            {
                _factory.ClientManager.OnFocused(document);
            }
            document.FileActionOccurred += OnFileActionOccurred;
            document.TextBuffer.ContentTypeChanged += OnContentTypeChanged;
            view.GotAggregateFocus += OnGotAggregateFocus;

            // _language must be set before the first request reads it, and RefreshOptions fills in
            // the tab settings.
            RefreshLanguage();
            RefreshOptions();
        }

        /// <summary>
        /// Returns null when the document is not tracked or the request is suppressed; otherwise it
        /// returns whatever the last remote attempt produced, which can also be null.
        /// </summary>
        public override async Task<ProposalCollectionBase> RequestProposalsAsync(VirtualSnapshotPoint caret, CompletionState completionState, ProposalScenario scenario, char triggeringCharacter, CancellationToken cancellationToken)
        {
            if (!_factory.ClientManager.IsTracked(_document))
            {
                return null;
            }
            // With a completion state present, snippets, suggestions and languages with
            // IntelliSense disabled get no proposals.
            if (completionState != null)
            {
                if (_language.IsIntelliSenseDisabled || completionState.IsSnippet || completionState.IsSuggestion)
                {
                    return null;
                }
            }

            RefreshOptions();

            // The linked source lets a later request cancel this one through _requestTokenSource
            // without touching the caller's own token.
            var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationToken = linkedSource.Token;

            // Ownership of linkedSource passes to the field here; the next request or disposal
            // cancels and disposes it.
            UpdateRequestTokenSource(linkedSource, "new proposal requested");

            string tooltipSignature = null;
            if (completionState != null)
            {
                if (_factory.EvviraSettings.UseCompletionSignatures)
                {
                    // Cancelling timeoutSource also cancels tooltipSource and so the tooltip
                    // retrieval, and both sources are disposed when this block ends.
                    using var timeoutSource = new CancellationTokenSource();
                    using var tooltipSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

                    var tooltipTask = _tooltipRetriever.GetTooltipContent(_view, tooltipSource.Token);
                    // If the request is cancelled before either task finishes, the delay completes
                    // as cancelled, the else branch runs and the timeout message is logged as
                    // well.
                    var completedTask = await Task.WhenAny(tooltipTask, Task.Delay(_signatureTimeOut, tooltipSource.Token));

                    if (completedTask == tooltipTask)
                    {
                        tooltipSignature = await tooltipTask;
                    }
                    else
                    {
                        timeoutSource.Cancel();
                        Diagnostics.Reporting.Log("Tooltip Retrieval", "Tooltip retrieval timed out.");
                    }
                }

                // Example: _lastRequest 100 ms ago gives 250 − 100 = 150 ms to wait; 400 ms ago
                // gives −150 ms and no wait. The timestamp is updated even when no wait is needed.
                var now = DateTime.UtcNow;
                var throttleDelay = _intelliSenseDelay - (now - _lastRequest);
                _lastRequest = now;
                if (throttleDelay > TimeSpan.Zero)
                {
                    // A cancellation during this delay throws out of the method instead of
                    // returning null.
                    await Task.Delay(throttleDelay, cancellationToken);
                }
            }

            CompletionsResult result;
            int retries = 0;
            do
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => $"RequestProposalsAsync retryCount={retries}");
                // updateSnapshot: true builds the document from the buffer's current snapshot, so
                // each retry sends the latest text.
                result = await RequestRemoteCompletionsAsync(CreateDocument(caret, completionState, updateSnapshot: true, tooltipSignature), caret, completionState, cancellationToken);

                // Only a version mismatch on a request that is still live is retried; success,
                // empty results and other reasons end the loop at once.
                if (result.CancellationReason == CancellationReason.DocumentVersionMismatch && !cancellationToken.IsCancellationRequested)
                {
                    retries++;
                    continue;
                }
                break;
            } while (retries < MAX_RETRY_COUNT);

            return result.Completions;
        }

        /// <summary>
        /// Checks sign-in, fetches completions, filters them and builds proposals, reporting a
        /// cancellation reason where the caller's retry logic needs one.
        /// </summary>
        private async Task<CompletionsResult> RequestRemoteCompletionsAsync(AgentDocument document, VirtualSnapshotPoint caret, CompletionState completionState, CancellationToken cancellationToken)
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => "RequestProposalsAsync");
            using var _ = Diagnostics.Reporting.ReportDuration("RequestProposalsAsync");

            // Sign-in is required only when the view property returns a boxed true.
            var requireSignIn = _view.Properties.Exchange("RequireEvviraSignIn", _boxedFalse) is bool b && b;
            // A failed sign-in gives an empty result, which the caller neither retries nor
            // reports.
            if (!await InitializeAndSignInAsync(requireSignIn, cancellationToken))
            {
                return new CompletionsResult();
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return new CompletionsResult(CancellationReason: CancellationReason.RequestCancelled);
            }

            var newCompletionsResponse = await _factory.ClientManager.GetCompletionsAsync(new GetCompletionsRequest(document.Document, caret.Position), cancellationToken);
            if (newCompletionsResponse == null)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => "Aborting RequestProposalsAsync because of null completions");
                return new CompletionsResult();
            }

            // The raw array is kept because the cycling closure compares its length against the
            // cycling response.
            var completions = newCompletionsResponse.Completions.ToArray();
            var filteredCompletionsList = EvviraCompletionsHandler.FilterCompletions(caret.Position, completionState, completions);

            if (filteredCompletionsList.Count == 0)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Diagnostics.Reporting.ReportInfo("[RequestProposalsAsync] 0 completions available.");
                }
                Diagnostics.Reporting.ReportVerboseStatus(() => "Aborting RequestProposalsAsync because of all completions filtered");
                // The server's cancellation reason is passed on, so a DocumentVersionMismatch here
                // triggers a retry upstream.
                return new CompletionsResult(null, newCompletionsResponse.CancellationReason);
            }

            var proposals = ProposalsFromCompletions(filteredCompletionsList, caret, document.InsertAt, completionState, _language);

            // This list can be empty even when filtering kept completions, since TryCreateProposal
            // may return null and duplicates are dropped.
            if (proposals.Count == 0)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => "Aborting RequestProposalsAsync because all Evvira completions were filtered out.");
                return new CompletionsResult();
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return new CompletionsResult(CancellationReason: CancellationReason.RequestCancelled);
            }

            // Captures document, caret and both completion lists, and runs only when the
            // collection's GenerateLazyProposalsAsync is called.
            async Task<IReadOnlyList<ProposalBase>> CalculateAlternativePromptProposals(CancellationToken cancel)
            {
                var getCompletionsResponse = await _factory.ClientManager.GetCompletionsCyclingAsync(new GetCompletionsRequest(document.Document, caret.Position), cancel);
                // Comparing raw counts first avoids filtering a response that cannot hold anything
                // new.
                if (getCompletionsResponse == null || getCompletionsResponse.Completions.Length <= completions.Length)
                {
                    return null; // no additional completions
                }

                var cyclingCompletionsList = EvviraCompletionsHandler.FilterCompletions(caret.Position, completionState, getCompletionsResponse.Completions);

                if (cyclingCompletionsList.Count <= filteredCompletionsList.Count)
                {
                    return null; // no additional completions
                }

                // Passing the filtered count as start skips the completions already offered, so
                // only the new alternatives become lazy proposals. The index is into the filtered
                // list, like the list here, since filtering can drop some of the first completions.
                return ProposalsFromCompletions(cyclingCompletionsList, caret, document.InsertAt, completionState, _language, filteredCompletionsList.Count);
            }

            // The first proposals are available at once; alternatives are fetched on demand
            // through the local function.
            var evviraCompletionsCollection = new EvviraProposalCollection(proposals, CalculateAlternativePromptProposals);
            return new CompletionsResult(evviraCompletionsCollection);
        }

        /// <summary>
        /// Uses the same token source as inline requests, so starting panel completions cancels an
        /// inline request in progress, and the reverse.
        /// </summary>
        public async Task StartPanelCompletionsAsync(VirtualSnapshotPoint caret, string panelId, CancellationToken cancellationToken)
        {
            if (!_factory.ClientManager.IsTracked(_document))
            {
                return;
            }

            var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationToken = linkedSource.Token;

            UpdateRequestTokenSource(linkedSource, "panel completions started");

            RefreshOptions();

            Diagnostics.Reporting.ReportVerboseStatus(() => "RequestProposalsAsync");
            using var _ = Diagnostics.Reporting.ReportDuration("RequestProposalsAsync");

            ThreadHelper.CheckAccess();
            // Passes true, so sign-in is always requested on this path.
            if (!await InitializeAndSignInAsync(true, cancellationToken))
            {
                return;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // With the default arguments CreateDocument uses the caret's own snapshot rather than
            // the buffer's current one.
            var document = CreateDocument(caret).Document;
            var response = await _factory.ClientManager.GetPanelCompletionsAsync(new GetPanelCompletionsRequest(document, panelId));
            if (response != null)
            {
                // The panel window is opened only when the response exists; a null response ends
                // the call without notice.
                await OnPanelCompletionsStartedAsync(panelId, response.SolutionCount, cancellationToken);
            }
        }

        /// <summary>
        /// Unsubscribes every handler the constructor added, so the document and view stop calling
        /// into this source.
        /// </summary>
        public override Task DisposeAsync()
        {
            _document.FileActionOccurred -= OnFileActionOccurred;
            _document.TextBuffer.ContentTypeChanged -= OnContentTypeChanged;
            _view.GotAggregateFocus -= OnGotAggregateFocus;
            _view.Properties.RemoveProperty(typeof(EvviraProposalSource));

            // Passing null cancels and disposes any outstanding request and leaves the field
            // empty.
            UpdateRequestTokenSource(null, "source is being disposed");

            return base.DisposeAsync();
        }

        /// <summary>
        /// Returns true only when a sign-in result exists, was not cancelled and reports
        /// AuthStatus.OK; a cancelled token gives false before any agent work.
        /// </summary>
        private async Task<bool> InitializeAndSignInAsync(bool requireSignIn, CancellationToken cancellationToken)
        {
            ThreadHelper.CheckAccess();

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // May return false in err case, but we'll proceed to request proposals
            // anyway to trigger evvira error receiver via StatusName property of this source
            await _factory.ClientManager.TryEnsureAgentAsync();

            var evviraStatus = await _factory.ClientManager.CurrentSignInResultAsync();
            if (evviraStatus == null ||
                    evviraStatus.Cancelled ||
                    evviraStatus.Status != AuthStatus.OK)
            {
                return false;
            }
            return true;
        }

        private async Task OnPanelCompletionsStartedAsync(string panelId, int solutionsCount, CancellationToken cancellationToken)
        {
            // Window work must run on the main thread; the shutdown token abandons the switch when
            // the shell closes.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            var window = await _factory.EvviraWindowProvider.GetWindowAsync();
            // The window is shown only if it already exists and is visible, and the request has
            // not been cancelled in the meantime.
            if (window != null && window.IsVisible && !cancellationToken.IsCancellationRequested)
            {
                window.Show(_view, panelId, solutionsCount);
            }
        }

        /// <summary>
        /// Tells the client manager which document the user is now working in.
        /// </summary>
        private void OnGotAggregateFocus(object sender, EventArgs e) => _factory.ClientManager.OnFocused(_document);

        /// <summary>
        /// A content-type change can change the language, so the language and its identifier are
        /// recomputed.
        /// </summary>
        private void OnContentTypeChanged(object sender, Microsoft.VisualStudio.Text.ContentTypeChangedEventArgs e) => RefreshLanguage();

        /// <summary>
        /// A file action such as a rename can change the path and extension, both of which feed
        /// RefreshLanguage.
        /// </summary>
        private void OnFileActionOccurred(object sender, TextDocumentFileActionEventArgs e) => RefreshLanguage();

        /// <summary>
        /// Interlocked.Exchange gives each caller a distinct previous source, so concurrent calls
        /// never cancel or dispose the same source twice.
        /// </summary>
        private void UpdateRequestTokenSource(CancellationTokenSource newSource, string reason)
        {
            var oldSource = Interlocked.Exchange(ref _requestTokenSource, newSource);

            if (oldSource != null)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => $"Aborting RequestProposalsAsync because {reason}");
                oldSource.Cancel();
                oldSource.Dispose();
            }
        }

        /// <summary>
        /// Builds one proposal per completion from index start onward; each edit is a zero-length
        /// insertion at the end of forInsertionAt, so nothing existing is replaced.
        /// </summary>
        internal static IReadOnlyList<CompletionAndProposal> ProposalsFromCompletions(IReadOnlyList<Completion> completions, VirtualSnapshotPoint originalCaret, SnapshotSpan forInsertionAt, CompletionState completionState, Language language, int start = 0, bool isPanelCompletion = false)
        {
            ReportStatusOfTheCaret(originalCaret, start);
            // The caret is moved to the insertion snapshot so that the proposal's caret and its
            // edit refer to the same text version.
            var caret = originalCaret.TranslateTo(forInsertionAt.Snapshot);

            var completionProposals = new List<CompletionAndProposal>(completions.Count);
            for (int i = start; i < completions.Count; i++)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => $"    Completion {i} '{completions[i].Text}'");
                // Computed from the original caret, whose virtual spaces are lost when it is
                // translated to another snapshot.
                var insertionStart = GetInsertionStart(originalCaret, completions[i].DisplayText);

                var proposal = CompletionAndProposal.TryCreateProposal(
                    completions[i],
                    description: null,
                    edits: new[] { new ProposedEdit(new SnapshotSpan(forInsertionAt.End, 0), completions[i].DisplayText[insertionStart..]) },
                    caret,
                    completionState,
                    GetProposalFlags(language.IsBraceSimulationSupported, isPanelCompletion, language.IsIntelliSenseDisabled),
                    commitAction: null,
                    proposalId: ProposalIdPrefix + completions[i].Uuid,
                    acceptText: null,
                    nextText: null,
                    scope: null
                );

                // The first of any duplicates is kept, so earlier completions take precedence over
                // later equivalent ones.
                if (proposal is not null && !completionProposals.Any(p => p.IsDuplicateOf(proposal)))
                {
                    completionProposals.Add(proposal);
                }
            }
            return completionProposals;
        }

        /// <summary>
        /// Logs the caret's line split at the caret with '|'; for the line "foo(bar" with the caret
        /// after "foo(", it logs 'foo(|bar'.
        /// </summary>
        internal static void ReportStatusOfTheCaret(VirtualSnapshotPoint caret, int start)
        {
            var line = caret.Position.GetContainingLine();
            Diagnostics.Reporting.ReportVerboseStatus(() => $"{(start == 0 ? CompletionsTitle : CyclingCompletionsTitle)} {caret} '{line.Snapshot.GetText(Span.FromBounds(line.Start, caret.Position))}|{line.Snapshot.GetText(Span.FromBounds(caret.Position, line.End))}'");

            var current = caret.Position.Snapshot.TextBuffer.CurrentSnapshot;
            // The current snapshot's line is logged only when the caret's snapshot is no longer
            // current.
            if (caret.Position.Snapshot != current)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => $"Current: {current.Version.VersionNumber} '{caret.Position.TranslateTo(current, PointTrackingMode.Positive).GetContainingLine().GetText()}'");
            }
        }

        /// <summary>
        /// Example: a caret in virtual space with completion text "    return x;" returns 4, so
        /// only "return x;" is inserted. All leading whitespace is skipped, however many virtual
        /// spaces there are, and nothing is skipped without virtual spaces.
        /// </summary>
        internal static int GetInsertionStart(VirtualSnapshotPoint caret, string completionText)
        {
            var virtualSpaces = caret.VirtualSpaces;
            return (virtualSpaces > 0) ? completionText.TakeWhile(char.IsWhiteSpace).Count() : 0;
        }

        /// <summary>
        /// MoveCaretToEnd is in every result; brace simulation is added for supporting languages
        /// outside panel completions, and the IntelliSense flag is added when IntelliSense is
        /// disabled.
        /// </summary>
        private static ProposalFlags GetProposalFlags(bool isBraceSimulationSupported, bool isPanelCompletion, bool isIntelliSenseDisabled)
        {
            return (isBraceSimulationSupported && !isPanelCompletion)
                            ? (isIntelliSenseDisabled ? ProposalFlags.SimulateBraceCompletion | ProposalFlags.MoveCaretToEnd | _disableInIntelliSense
                                                    : ProposalFlags.SimulateBraceCompletion | ProposalFlags.MoveCaretToEnd)
                            : (isIntelliSenseDisabled ? ProposalFlags.MoveCaretToEnd | _disableInIntelliSense
                                                    : ProposalFlags.MoveCaretToEnd);
        }

        /// <summary>
        /// Combines the view, the cached options, the caret and any selected completion item and
        /// its span into the document sent to the client manager.
        /// </summary>
        private AgentDocument CreateDocument(VirtualSnapshotPoint caret, CompletionState completionState = null, bool updateSnapshot = false, string tooltipSignature = null)
        {
            var documentBuilder = new AgentDocumentBuilder(
                _view,
                path: _options.Path,
                langId: _options.LangId,
                insertSpaces: _options.InsertSpaces,
                tabSize: _options.TabSize,
                caret,
                originalText: completionState?.SelectedItem,
                completionState?.ApplicableToSpan,
                tooltipSignature);

            return updateSnapshot ? documentBuilder.DocumentForCurrentSnapshot() : documentBuilder.DocumentForSnapshot();
        }

        private void RefreshLanguage()
        {
            // For "Program.cs" the extension is "cs"; the null-conditional handles a null path,
            // and a file with no extension yields an empty string.
            _language = _factory.ClientManager.LanguageMapper.GetLanguage(_document.TextBuffer.ContentType, Path.GetExtension(_document.FilePath)?.Trim('.'));
            _options = _options with { Path = _document.FilePath, LangId = _language.Identifier };
        }

        /// <summary>
        /// Called on each request because tab settings can change while the view is open.
        /// </summary>
        private void RefreshOptions() => _options = _options with
        {
            InsertSpaces = _view.Options.GetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId),
            TabSize = _view.Options.GetOptionValue(DefaultOptions.TabSizeOptionId)
        };

        /// <summary>
        /// Holds the proposals that are ready at once and delegates the lazy set to the stored
        /// function, which returns null when there are no extra alternatives.
        /// </summary>
        class EvviraProposalCollection : LazyProposalCollectionBase
        {
            internal readonly Func<CancellationToken, Task<IReadOnlyList<ProposalBase>>> CalculateLazyProposalsAsync;

            internal EvviraProposalCollection(IReadOnlyList<ProposalBase> proposals, Func<CancellationToken, Task<IReadOnlyList<ProposalBase>>> calculateLazyProposalsAsync)
            {
                Proposals = proposals;
                CalculateLazyProposalsAsync = calculateLazyProposalsAsync;
            }

            public override string SourceName => nameof(EvviraProposalSource);

            public override IReadOnlyList<ProposalBase> Proposals { get; }
            public override Task<IReadOnlyList<ProposalBase>> GenerateLazyProposalsAsync(CancellationToken cancel) => CalculateLazyProposalsAsync(cancel);
        }
    }
}
