/*
 * Locates the completions panel on the UI thread: it asks the shell to load the package, then has
 * the package find its tool window, creating it on first use, and returns it as IEvviraWindow.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GitHub.Evvira
{
    /// <summary>
    /// Finds the package's completions panel, loading the package and creating the panel when
    /// needed.
    /// </summary>
    [Export(typeof(IEvviraToolWindowProvider))]
    internal class EvviraToolWindowProvider : IEvviraToolWindowProvider
    {
        private readonly IAsyncServiceProvider _serviceProvider;

        [ImportingConstructor]
        public EvviraToolWindowProvider([Import(typeof(SAsyncServiceProvider))] IAsyncServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<IEvviraWindow> GetWindowAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            // Both checks fall through to null when the shell service lacks IVsShell7 or the
            // loaded package is not EvviraPackage, so callers must handle a missing panel.
            if (await _serviceProvider.GetServiceAsync(typeof(SVsShell)) is IVsShell7 shell
                && await shell.LoadPackageAsync(Constants.PackageGuid) is EvviraPackage package)
            {
                return await package.FindToolWindowAsync(typeof(EvviraToolWindow), 0, create: true, VsShellUtilities.ShutdownToken) as IEvviraWindow;
            }

            return null;
        }
    }
}
