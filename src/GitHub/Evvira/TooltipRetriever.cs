/*
 * Reads the tooltip of the selected completion item in a text view as a plain string.
 * GetTooltipContent uses the view's async completion session if there is one. Otherwise it falls
 * back to the first legacy completion session, and returns null when neither is available. For
 * async sessions, the item's source supplies a description, and the first element of that
 * container is flattened by joining the text of its classified runs. For legacy sessions, the
 * description string is cut at its first newline. Unexpected shapes are logged through
 * Diagnostics.Reporting and produce null rather than an exception.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GitHub.Evvira
{
    internal class TooltipRetriever
    {
        private readonly IAsyncCompletionBroker _asyncCompletionBroker;
        private readonly ICompletionBroker _completionBroker;

        internal TooltipRetriever(IAsyncCompletionBroker asyncCompletionBroker, ICompletionBroker completionBroker)
        {
            _asyncCompletionBroker = asyncCompletionBroker;
            _completionBroker = completionBroker;
        }
        
        public async Task<string> GetTooltipContent(ITextView view, CancellationToken cancellationToken)
        {

            // A null session means no async completion is active for this view, so the legacy
            // brokers are tried next.
            IAsyncCompletionSession asyncSession = _asyncCompletionBroker.GetSession(view);
            if (asyncSession is not null)
            {
                return await TooltipSignatureFromAsyncSession(asyncSession, cancellationToken);
            }

            // fallback path for legacy completions
            ICompletionSession session = _completionBroker.GetSessions(view).FirstOrDefault();

            // Only the first legacy session is examined; if it is dismissed the result is null,
            // even if other sessions exist.
            if (session is not null && !session.IsDismissed)
            {
                return await TooltipSignatureFromSession(session, cancellationToken);
            }

            return null;
        }

        protected static async Task<string> TooltipSignatureFromAsyncSession(IAsyncCompletionSession currentSession, CancellationToken cancellationToken)
        {
            // SelectedItem is null when nothing in the computed list is highlighted; that case is
            // logged and yields null.
            var selectedItem = currentSession.GetComputedItems(cancellationToken).SelectedItem;
            if (selectedItem is not null)
            {
                var tooltipDescription = await selectedItem.Source.GetDescriptionAsync(currentSession, selectedItem, cancellationToken);
                // Any other description type, including null, is logged with its type name and
                // yields null.
                if (tooltipDescription is ContainerElement tooltipContainer)
                {
                    return await GetDescriptionFromContainer(tooltipContainer, cancellationToken);
                }
                else
                {
                    Diagnostics.Reporting.Log("Tooltip Retrieval", $"tooltipDescription unexpected type: {tooltipDescription?.GetType()}");
                }
            }
            else
            {
                Diagnostics.Reporting.Log("Tooltip Retrieval", $"selectedItems is null");
            }
            return null;
        }

        protected static async Task<string> GetDescriptionFromContainer(ContainerElement tooltipContainer, CancellationToken cancellationToken)
        {            
            // The container is read on the main thread; a cancelled token throws here instead of
            // returning null.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // tooltipContainer.Elements were concatenated in SessionSource.GetDescriptionAsync
            var firstElem = tooltipContainer.Elements.FirstOrDefault();
            // Only the first element is flattened and later elements are ignored; runs "void", "
            // ", "Foo()" give "void Foo()".
            if (firstElem is ClassifiedTextElement startingText)
            {
                var runs = startingText.Runs;
                var sb = new StringBuilder();
                foreach (var run in runs)
                {
                    sb.Append(run.Text);
                }
                return sb.ToString();
            }

            else if (firstElem is null)
            {
                Diagnostics.Reporting.Log("Tooltip Retrieval", "Empty Container");
            }

            else
            {
                Diagnostics.Reporting.Log("Tooltip Retrieval", $"firstElem unexpected type: {firstElem.GetType()}");
            }

            return null;
        }

        protected static async Task<string> TooltipSignatureFromSession(ICompletionSession currentSession, CancellationToken cancellationToken)
        {
            // Legacy session state is read on the main thread; cancellation throws here.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            var selectedCompletionSet = currentSession.SelectedCompletionSet;
            if (selectedCompletionSet is null)
            {
                Diagnostics.Reporting.Log("Tooltip Retrieval", $"selectedCompletionSet is null");
                return null;
            }

            // Null when no completion is selected; that case is returned unlogged.
            string tooltip = selectedCompletionSet.SelectionStatus.Completion?.Description;
            // Keeps only the first line: "int Count\nGets the count" becomes "int Count".
            if (tooltip != null && tooltip.IndexOf("\n") > -1)
            {
                tooltip = tooltip.Substring(0, tooltip.IndexOf("\n"));
            }
            return tooltip;
        }
    }
}
