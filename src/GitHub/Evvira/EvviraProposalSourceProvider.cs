using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    /// <summary>
    /// Gives the editor one EvviraProposalSource per document view, and tells the agent which of
    /// its proposals were shown, accepted or rejected.
    /// </summary>
    [Export(typeof(ProposalSourceProviderBase))]
    [Export(typeof(EvviraProposalSourceProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Name("EvviraProposalSourceProvider")]
    [ContentType("any")]
    [Order(Before = "InlineCSharpProposalSourceProvider")]
    [Order(Before = "Highest Priority")]
    internal class EvviraProposalSourceProvider : ProposalSourceProviderBase
    {
        private readonly ITextDocumentFactoryService _textDocumentFactoryService;

        internal IEvviraClientManager ClientManager { get; }

        internal IEvviraSettings EvviraSettings { get; }

        internal IEvviraToolWindowProvider EvviraWindowProvider { get; }

        internal TooltipRetriever TooltipRetriever { get; }

        [ImportingConstructor]
        public EvviraProposalSourceProvider(
            IEvviraClientManager clientManager,
            IEvviraSettings evviraSettings,
            IEvviraToolWindowProvider evviraWindowProvider,
            ITextDocumentFactoryService textDocumentFactoryService,
            IAsyncCompletionBroker asyncCompletionBroker,
            ICompletionBroker completionBroker,
            SuggestionServiceBase suggestionService)
        {
            ClientManager = clientManager;
            EvviraSettings = evviraSettings;
            EvviraWindowProvider = evviraWindowProvider;
            _textDocumentFactoryService = textDocumentFactoryService;
            TooltipRetriever = new TooltipRetriever(asyncCompletionBroker, completionBroker);

            suggestionService.ProposalDisplayed += OnProposalDisplayed;
            suggestionService.SuggestionAccepted += OnSuggestionAccepted;
            suggestionService.SuggestionDismissed += OnSuggestionDismissed;
        }

        public override Task<ProposalSourceBase> GetProposalSourceAsync(ITextView view, CancellationToken cancel)
        {
            // Only editable views of a saved file get a source; the source takes itself out of the
            // view's properties when it is disposed.
            if (view is IWpfTextView wpfView
                && EvviraSettings.IsCompatibleTextView(view)
                && _textDocumentFactoryService.TryGetTextDocument(view.TextDataModel.DocumentBuffer, out var document))
            {
                return Task.FromResult<ProposalSourceBase>(view.Properties.GetOrCreateSingletonProperty(
                    typeof(EvviraProposalSource),
                    () =>
                    {
                        // Documents are tracked, and requests answered, only once the agent runs;
                        // nothing else starts it before the package is loaded.
                        Notify(() => ClientManager.TryEnsureAgentAsync(), nameof(GetProposalSourceAsync));
                        return new EvviraProposalSource(wpfView, document, this, TooltipRetriever);
                    }));
            }

            return Task.FromResult<ProposalSourceBase>(null);
        }

        /// <summary>
        /// The view's source, or null when the editor never asked for one.
        /// </summary>
        internal static EvviraProposalSource GetSource(ITextView view)
        {
            return view.Properties.TryGetProperty(typeof(EvviraProposalSource), out EvviraProposalSource source) ? source : null;
        }

        /// <summary>
        /// The panel inserts its text itself, so the editor raises no accept for it.
        /// </summary>
        internal void AcceptProposal(CompletionAndProposal proposal)
        {
            OnAccepted(proposal);
        }

        private void OnProposalDisplayed(object sender, ProposalDisplayedEventArgs e)
        {
            if (TryGetUuid(e.OriginalProposal, out var uuid))
            {
                Notify(() => ClientManager.NotifyShownAsync(new NotifyShownParam(uuid)), nameof(OnProposalDisplayed));
            }
        }

        private void OnSuggestionAccepted(object sender, SuggestionAcceptedEventArgs e)
        {
            OnAccepted(e.OriginalProposal);
        }

        private void OnSuggestionDismissed(object sender, SuggestionDismissedEventArgs e)
        {
            if (TryGetUuid(e.OriginalProposal, out var uuid))
            {
                Notify(() => ClientManager.NotifyRejectedAsync(new NotifyRejectedParam(new[] { uuid })), nameof(OnSuggestionDismissed));
            }
        }

        private void OnAccepted(ProposalBase proposal)
        {
            if (TryGetUuid(proposal, out var uuid))
            {
                Notify(() => ClientManager.NotifyAcceptedAsync(new NotifyAcceptedParam(uuid)), nameof(OnAccepted));
            }
        }

        /// <summary>
        /// Other sources' proposals pass through the same events; only ours carry the prefix.
        /// </summary>
        private static bool TryGetUuid(ProposalBase proposal, out string uuid)
        {
            var id = proposal?.ProposalId;
            uuid = id != null && id.StartsWith(EvviraProposalSource.ProposalIdPrefix, StringComparison.Ordinal)
                ? id.Substring(EvviraProposalSource.ProposalIdPrefix.Length)
                : null;
            return uuid != null;
        }

        private static void Notify(Func<Task> notification, string name)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.RunAsync(notification).FileAndForgetForEvvira(name);
        }
    }
}
