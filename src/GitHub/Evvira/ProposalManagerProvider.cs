using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    /// <summary>
    /// Ordered before the built-in C# provider so this manager is asked first.
    /// </summary>
    [Export(typeof(ProposalManagerProviderBase))]
    [Name("EvviraProposalManagerProvider")]
    [ContentType("any")]
    [Order(Before = "InlineCSharpProposalManagerProvider")]
    [Order(Before = "Highest Priority")]
    internal class EvviraProposalManagerProvider : ProposalManagerProviderBase
    {
        private readonly Lazy<IEvviraSettings> _lazySettings;

        internal IEvviraSettings Settings => _lazySettings.Value;

        [ImportingConstructor]
        internal EvviraProposalManagerProvider(Lazy<IEvviraSettings> settings)
        {
            _lazySettings = settings;
        }

        public override Task<ProposalManagerBase> GetProposalManagerAsync(ITextView view, CancellationToken cancel)
        {
            return EvviraProposalManager.TryCreateAsync(view, this);
        }
    }

    internal class EvviraProposalManager : ProposalManagerBase
    {
        private readonly IWpfTextView view;
        private readonly EvviraProposalManagerProvider factory;

        internal static Task<ProposalManagerBase> TryCreateAsync(ITextView view, EvviraProposalManagerProvider factory)
        {
            // Views that are not WPF views get no manager; a null result is returned.
            if (view is not IWpfTextView wpfView)
            {
                return Task.FromResult<ProposalManagerBase>(null);
            }

            return Task.FromResult<ProposalManagerBase>(new EvviraProposalManager(wpfView, factory));
        }

        private EvviraProposalManager(IWpfTextView view, EvviraProposalManagerProvider factory)
        {
            this.view = view;
            this.factory = factory;
        }

        // Controls automatic proposal at the proposal position (caret), for given input characters.
        public override bool TryGetIsProposalPosition(VirtualSnapshotPoint caret, ProposalScenario scenario, char triggerCharacter, ref bool value)
        {
            // On Enter, value is left unchanged unless the caret is at the line end.
            if (scenario == ProposalScenario.Return)
            {
                // Only offer a proposal on Enter when the caret is at the end of the line.
                if (caret.Position.GetContainingLine().End == caret.Position)
                {
                    value = true;
                }
            }
            else if (scenario == ProposalScenario.TypeChar)
            {
                // For type char however, we don't want to trigger if we're almost definitely in a dead
                // typing situation (or about to be).
                if (char.IsWhiteSpace(triggerCharacter) && caret.Position.Position >= 2)
                {
                    // The caret sits just after the typed whitespace, so Position - 2 is the
                    // character before it; the >= 2 check keeps this index in range.
                    char previousChar = caret.Position.Snapshot[caret.Position.Position - 2];
                    bool previousIsLineBreak = EvviraCompletionUtilities.LineBreakCharacters.Contains(previousChar);
                    // Whitespace after a line break or after a non-whitespace character may
                    // trigger; whitespace after whitespace does not.
                    if (previousIsLineBreak || !char.IsWhiteSpace(previousChar))
                    {
                        value = true;
                    }
                }
                else
                {
                    value = true;
                }
            }
            else if (scenario == ProposalScenario.Backspace)
            {
            }
            else
            {
                value = true;
            }
            // Scenarios that set nothing return the incoming value, so Backspace never turns a
            // proposal on here.
            return value;
        }
    }
}
