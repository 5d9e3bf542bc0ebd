using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Imaging.Interop;

namespace GitHub.Evvira
{
    /// <summary>
    /// The Visual Studio surfaces Diagnostics reports to: the output pane, the status bar,
    /// dialogs and info bars.
    /// </summary>
    public interface IVsOutputWrapper
    {
        /// <summary>
        /// Bars of the same type other than None share one slot, so a new sign-in bar replaces the
        /// previous one.
        /// </summary>
        public enum InfoBarType
        {
            None,
            Default,
            Auth,
        }

        /// <summary>
        /// Writes a line to the extension's output pane. The output window is brought up when
        /// asked, or for an error while running with /log.
        /// </summary>
        Task OutputStringAsync(string text, bool showOutputWindow, bool runningWithLogFlag);

        Task SetStatusBarTextAsync(string text);

        void ShowErrorDialog(string text);

        void ShowMessage(string message, MessageBoxImage icon);

        void ShowOutputWindow();

        /// <summary>
        /// Returns whether the bar is now shown; must run on the UI thread.
        /// </summary>
        bool ShowInfoBar(string text, string dontShowAgainId, ImageMoniker? icon, KeyValuePair<string, Action>[] actions, IEvviraSettings evviraSettings, InfoBarType infoBarType, Action onCloseCallback);
    }
}
