/*
 * Finds the editor view that currently has keyboard focus and returns it as a WPF text view, or
 * returns its content type. The text manager service is requested only on first use, through an
 * AsyncLazy bound to the injected joinable task factory, and later calls reuse it. The synchronous
 * accessors block on the async lookup. That lookup moves to the main thread before it calls the
 * COM text manager and the editor adapters.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace GitHub.Evvira
{
    [Export(typeof(IActiveViewProvider))]
    internal class ActiveViewProvider : IActiveViewProvider
    {
        private readonly JoinableTaskFactory _jtf;
        private readonly IVsEditorAdaptersFactoryService _adaptersFactory;
        private readonly AsyncLazy<IVsTextManager> _lazyTextManager;

        [ImportingConstructor]
        internal ActiveViewProvider(
            [Import(typeof(SAsyncServiceProvider))] Microsoft.VisualStudio.Shell.IAsyncServiceProvider serviceProvider, 
            JoinableTaskContext jtc, 
            IVsEditorAdaptersFactoryService adaptersFactory)
        {
            _jtf = jtc.Factory;
            _adaptersFactory = adaptersFactory;
            // The factory is passed so that a caller blocking on the lazy value can join the
            // main-thread work that creates it.
            _lazyTextManager = new AsyncLazy<IVsTextManager>(
                async () => await serviceProvider.GetServiceAsync<SVsTextManager, IVsTextManager>(),
                _jtf);
        }

        /// <summary>
        /// Gets the active content type if it exists.
        /// </summary>
        /// <returns>The active content type.</returns>
        public IContentType GetActiveContentType()
        {
            var activeView = GetActiveTextView();
            // Null when no focused WPF view is found; otherwise the content type of the view's
            // current snapshot.
            return activeView?.TextSnapshot.ContentType;
        }

        public IWpfTextView GetActiveTextView()
        {
            // Run blocks until the async lookup ends, and it lets that lookup's main-thread switch
            // proceed even when the caller is already on the main thread.
            return ThreadHelper.JoinableTaskFactory.Run(GetActiveTextViewAsync);
        }

        public async Task<IWpfTextView> GetActiveTextViewAsync()
        {
            // ShutdownToken cancels the switch while the shell is closing, so the method throws
            // then instead of returning null.
            await _jtf.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            // The checks short-circuit in order: fMustHaveFocus 1 asks only for a view with focus,
            // and a view whose buffer cannot be read counts as no view.
            if (await _lazyTextManager.GetValueAsync() is IVsTextManager tm
                && ErrorHandler.Succeeded(tm.GetActiveView(fMustHaveFocus: 1, null, out IVsTextView textView))
                && textView is not null
                && ErrorHandler.Succeeded(textView.GetBuffer(out var textLines))
                && textLines is not null)
            {
                // Returns null when the adapter has no WPF view behind it, which ends in the null
                // below.
                var wpfTextView = _adaptersFactory.GetWpfTextView(textView);
                if (wpfTextView is not null)
                {
                    return wpfTextView;
                }
            }
            return null;
        }
    }
}
