/*
 * Sends the extension's text to its own Output window pane, the status bar, message boxes and info
 * bars, and switches to or requires the UI thread before touching the shell. GetPane finds or
 * creates the pane once and caches it in a field. Info bars are kept per type, so a new bar of a
 * type replaces the one shown before it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GitHub.Evvira
{
    /// <summary>
    /// Reaches the shell through the global service provider on first use, because Diagnostics
    /// creates this before any package or MEF part is loaded.
    /// </summary>
    internal class VsOutputWrapper : IVsOutputWrapper
    {
        /// <summary>
        /// Holds at most one bar per type other than None. Bars of type None are shown but not
        /// kept, so several of them can be open at once.
        /// </summary>
        private readonly Dictionary<IVsOutputWrapper.InfoBarType, NotificationInfoBar> _infoBars = new Dictionary<IVsOutputWrapper.InfoBarType, NotificationInfoBar>();
        /// <summary>
        /// Null until GetPane finds or creates the pane. It stays null while the output window
        /// service is unavailable, so GetPane tries again on the next call.
        /// </summary>
        private IVsOutputWindowPane _pane;

        public async Task OutputStringAsync(string text, bool showOutputWindow, bool runningWithLogFlag)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            // With no pane, the text is dropped silently.
            var pane = GetPane();
            if (pane == null)
            {
                return;
            }

            // The newline is added here, so each call writes exactly one line.
            pane.OutputStringThreadSafe(text + Environment.NewLine);
            // With the log flag set, a line that starts exactly with "[Error]" opens the window
            // even when showOutputWindow is false. The check is ordinal, so "[error] x" would not
            // open it.
            if (showOutputWindow || (runningWithLogFlag && text.StartsWith("[Error]", StringComparison.Ordinal)))
            {
                ShowOutputWindow();
            }
        }

        public async Task SetStatusBarTextAsync(string text)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            // A frozen status bar belongs to another operation, so it is left alone.
            if (ServiceProvider.GlobalProvider.GetService(typeof(SVsStatusbar)) is IVsStatusbar statusBar
                && ErrorHandler.Succeeded(statusBar.IsFrozen(out var frozen)) && frozen == 0)
            {
                statusBar.SetText(text);
            }
        }

        public void ShowErrorDialog(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowErrorDialog));
            VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, text, Constants.OutputWindowPaneName, OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        public void ShowMessage(string message, MessageBoxImage icon)
        {
            // Unlike ShowErrorDialog, this uses a WPF message box with no UI thread check and no
            // owner window.
            MessageBox.Show(message, Constants.OutputWindowPaneName, MessageBoxButton.OK, icon);
        }

        public void ShowOutputWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowOutputWindow));
            // FTW_fForceCreate creates the Output tool window if it does not exist yet, so Show
            // works even before the user has ever opened it.
            var outputWindowGuid = VSConstants.StandardToolWindows.Output;
            if (ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell)) is IVsUIShell shell
                && ErrorHandler.Succeeded(shell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref outputWindowGuid, out var frame)))
            {
                frame.Show();
            }

            // After the frame is shown, activating the pane makes it the one the Output window
            // displays.
            GetPane()?.Activate();
        }

        public bool ShowInfoBar(string text, string dontShowAgainId, ImageMoniker? icon, KeyValuePair<string, Action>[] actions, IEvviraSettings evviraSettings, IVsOutputWrapper.InfoBarType infoBarType, Action onCloseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowInfoBar));
            // Info bars need ISolutionEvents from MEF. Without the component model or that export,
            // no bar is shown and false is returned.
            var solutionEvents = ServiceProvider.GlobalProvider.GetService<SComponentModel, IComponentModel>()?.GetService<ISolutionEvents>();
            if (solutionEvents == null)
            {
                return false;
            }

            // The previous bar of the same type is closed first, so only one bar per type stays on
            // screen.
            if (infoBarType != IVsOutputWrapper.InfoBarType.None && _infoBars.TryGetValue(infoBarType, out var previous))
            {
                previous.Close();
            }

            var infoBar = new NotificationInfoBar(ServiceProvider.GlobalProvider, solutionEvents, evviraSettings);
            infoBar.Show(text, dontShowAgainId, icon, onCloseCallback, actions);
            if (infoBarType != IVsOutputWrapper.InfoBarType.None)
            {
                _infoBars[infoBarType] = infoBar;
            }

            // Reports only whether NotificationInfoBar actually showed the new bar.
            return infoBar.IsShown;
        }

        private IVsOutputWindowPane GetPane()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetPane));
            if (_pane == null && ServiceProvider.GlobalProvider.GetService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow)
            {
                var paneGuid = Constants.OutputWindowPaneGuid;
                // GetPane fails for a pane that does not exist yet. In that case the pane is
                // created visible and kept across solution changes, then fetched again. If that
                // fetch also fails, _pane stays null.
                if (ErrorHandler.Failed(outputWindow.GetPane(ref paneGuid, out _pane)))
                {
                    outputWindow.CreatePane(ref paneGuid, Constants.OutputWindowPaneName, fInitVisible: 1, fClearWithSolution: 0);
                    outputWindow.GetPane(ref paneGuid, out _pane);
                }
            }

            return _pane;
        }
    }
}
