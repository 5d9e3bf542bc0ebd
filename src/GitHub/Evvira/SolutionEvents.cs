/*
 * Registers itself with the shell's solution service once composed, and relays the open,
 * before-close and after-close callbacks as .NET events that carry the solution file path. It
 * answers every project callback and the close query with S_OK and raises nothing for them. Each
 * event reads the path through GetSolutionFile on the UI thread. The path read before closing is
 * held in a field so that the after-close event can still report it, and it is cleared afterwards.
 * One shared instance serves both the events and the file lookups.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GitHub.Evvira
{
    /// <summary>
    /// Turns the shell's solution events into ISolutionEvents and answers which solution is open.
    /// </summary>
    [Export(typeof(ISolutionEvents))]
    [Export(typeof(ISolutionFileProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class SolutionEvents : ISolutionEvents, ISolutionFileProvider, IVsSolutionEvents
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Kept from SolutionClosing, because the shell no longer knows the file once it is closed.
        /// </summary>
        private string _closingSolutionFile;

        public event EventHandler<string> SolutionOpened;
        public event EventHandler<string> SolutionClosing;
        public event EventHandler<string> SolutionClosed;

        [ImportingConstructor]
        public SolutionEvents([Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            // MEF may compose this part on any thread, while the solution service only advises on
            // the UI thread.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // If the solution service is missing, the cast gives null and nothing is advised,
                // so no event is ever raised. The advise cookie is discarded, so this class has no
                // way to unadvise.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                (_serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution)?.AdviseSolutionEvents(this, out _);
            }).FileAndForgetForEvvira(nameof(SolutionEvents));
        }

        /// <summary>
        /// Gives null rather than an empty string when the service is missing, when GetSolutionInfo
        /// fails, or when no file is reported. Callers must be on the UI thread, or
        /// ThrowIfNotOnUIThread throws.
        /// </summary>
        public string GetSolutionFile()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFile));
            if (_serviceProvider.GetService(typeof(SVsSolution)) is IVsSolution solution
                && ErrorHandler.Succeeded(solution.GetSolutionInfo(out _, out var solutionFile, out _))
                && !string.IsNullOrEmpty(solutionFile))
            {
                return solutionFile;
            }

            return null;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            // The path is read after the shell has finished opening, so handlers get the new file,
            // or null when the shell reports none.
            SolutionOpened?.Invoke(this, GetSolutionFile());
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            // The path is read once here, so SolutionClosing and SolutionClosed both report the
            // same file.
            _closingSolutionFile = GetSolutionFile();
            SolutionClosing?.Invoke(this, _closingSolutionFile);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            SolutionClosed?.Invoke(this, _closingSolutionFile);
            // Cleared only after the handlers have run, so the field holds a path only between the
            // two close callbacks.
            _closingSolutionFile = null;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Project load, close and unload callbacks all return S_OK without raising anything.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy) => VSConstants.S_OK;

        /// <summary>
        /// Returning S_OK without setting pfCancel never vetoes closing the solution.
        /// </summary>
        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) => VSConstants.S_OK;
    }
}
