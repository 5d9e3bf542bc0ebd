/*
 * Creates one panel suggestion provider per text view on demand and registers it with the
 * suggestion service. CreateProviderAsync stores the provider in the view's property bag, keyed by
 * the provider type, so later calls for the same view get the same instance. It then has that
 * instance register itself before returning it.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    // This code is responsible for rendering results from the "Panel" API.
    [Export(typeof(PanelSuggestionManager))]
    internal class PanelSuggestionManager
    {
        /// <summary>
        /// Mirrors the provider's constant, so both refer to the same registration name.
        /// </summary>
        public const string ProviderName = PanelSuggestionProvider.ProviderName;
        private readonly SuggestionServiceBase _suggestionServiceBase;
        private readonly EvviraProposalSourceProvider _evviraProposalSourceProvider;
        private readonly ITextDocumentFactoryService _textDocumentFactoryService;
        private readonly IVsEditorAdaptersFactoryService _editorAdaptersFactoryService;
        private readonly IEvviraSettings _settings;
        /// <summary>
        /// Lazy, so the mapper is resolved only when a provider is first built.
        /// </summary>
        private readonly Lazy<LanguageMapper> _languageMapper;

        private LanguageMapper LanguageIdMapper => _languageMapper.Value;

        [ImportingConstructor]
        public PanelSuggestionManager(SuggestionServiceBase suggestionServiceBase, EvviraProposalSourceProvider evviraProposalSourceProvider, ITextDocumentFactoryService textDocumentFactoryService, IVsEditorAdaptersFactoryService editorAdaptersFactoryService, IEvviraSettings settings, Lazy<LanguageMapper> languageMapper)
        {
            this._suggestionServiceBase = suggestionServiceBase;
            this._evviraProposalSourceProvider = evviraProposalSourceProvider;
            this._textDocumentFactoryService = textDocumentFactoryService;
            this._editorAdaptersFactoryService = editorAdaptersFactoryService;
            _settings = settings;
            _languageMapper = languageMapper;
        }

        internal async Task<PanelSuggestionProvider> CreateProviderAsync(ITextView view, CancellationToken cancellation)
        {
            // The factory runs only on the first call for a view. viewCommandTarget is null when
            // the view adapter is not an IOleCommandTarget. The last shortcut date is read once
            // here, which fixes the provider's tip style.
            var provider = view.Properties.GetOrCreateSingletonProperty(typeof(PanelSuggestionProvider),
                () => new PanelSuggestionProvider(
                    view: view,
                    viewCommandTarget: this._editorAdaptersFactoryService.GetViewAdapter(view) as IOleCommandTarget,
                    textDocumentFactoryService: this._textDocumentFactoryService,
                    evviraProposalSourceProvider: this._evviraProposalSourceProvider,
                    LanguageIdMapper,
                    _settings.LastPressedShortcutDate));
            // Called on every request; the provider registers only while it has no manager, so
            // later calls retry only after an earlier registration returned null.
            await provider.InitializeAsync(view, this._suggestionServiceBase, cancellation);
            return provider;
        }
    }
}
