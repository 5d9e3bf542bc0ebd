/*
 * Adds a margin to the editor's bottom control container, placed between the zoom control and the
 * file health indicator, for document views of any content type. When the editor asks for margins,
 * CreateMargin returns one EvviraMargin per text view, built from the services the provider
 * received at composition.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("EvviraMarginProvider")]
    [Order(After = "ZoomControl", Before = "FileHealthIndicator")]
    [MarginContainer("BottomControl")]
    [Priority(1000)]
    [ContentType("any")]
    [TextViewRole("DOCUMENT")]
    internal class EvviraMarginProvider : IWpfTextViewMarginProvider
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IEvviraSettings _settings;
        private readonly GlobalContext _globalContext;

        [ImportingConstructor]
        internal EvviraMarginProvider(
            [Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider,
            IEvviraSettings settings,
            GlobalContext globalContext,
            JoinableTaskContext joinableTaskContext)
        {
            _serviceProvider = serviceProvider;
            _settings = settings;
            _globalContext = globalContext;
        }

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            // The margin is stored in the view's property bag, so later calls for the same view
            // return the first margin and the factory lambda runs only once per view.
            return wpfTextViewHost.TextView.Properties.GetOrCreateSingletonProperty(
                () => new EvviraMargin(wpfTextViewHost.TextView, _serviceProvider, _settings, _globalContext));
        }
    }
}
