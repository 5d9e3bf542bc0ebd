/*
 * Shows a single notification bar in the Visual Studio main window and later removes it. Show
 * looks up the shell and the info bar factory, builds a model from the text, icon and hyperlink
 * actions, subscribes this object to the bar's events and adds the bar to the main window host. It
 * returns without showing anything if a bar is already up or a service or host is missing.
 * Dismissal by the user, a closing solution, the "Don't show this again" link and the public Close
 * all end in the private Close, which unsubscribes, clears state and runs the caller's close
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using static GitHub.Evvira.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GitHub.Evvira
{
    internal class NotificationInfoBar : IVsInfoBarUIEvents
    {
        private readonly IServiceProvider serviceProvider;
        private readonly ISolutionEvents solutionEvents;
        private readonly IEvviraSettings evviraSettings;
        /// <summary>
        /// Non-null only while a bar created by Show is live; Show refuses to build a second bar
        /// until Close resets it.
        /// </summary>
        private IVsInfoBarUIElement view;
        /// <summary>
        /// Cookie returned by Advise; zero means no subscription is outstanding, so Close unadvises
        /// at most once.
        /// </summary>
        private uint infoBarEventsCookie;
        private IVsInfoBarHost vsInfoBarHost;

        public NotificationInfoBar(IServiceProvider serviceProvider, ISolutionEvents solutionEvents, IEvviraSettings evviraSettings)
        {
            this.serviceProvider = serviceProvider;
            this.solutionEvents = solutionEvents;
            this.evviraSettings = evviraSettings;
        }

        public bool IsShown { get; private set; }
        private Action OnCloseCallback { get; set; }

        public void Show(string text, string dontShowAgainId = null, ImageMoniker? icon = null, Action onCloseCallback = null, params KeyValuePair<string, Action>[] actions)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (view != null)
            {
                return;
            }

            IVsShell vsShell = this.serviceProvider.GetService<SVsShell, IVsShell>();

            if (vsShell == null)
            {
                return;
            }

            IVsInfoBarUIFactory infoBarFactory = this.serviceProvider.GetService<SVsInfoBarUIFactory, IVsInfoBarUIFactory>();

            if (infoBarFactory == null)
            {
                return;
            }

            // Reads the host of the main window's info bar area; a failed HRESULT, or a host that
            // is not an IVsInfoBarHost, leaves nothing shown.
            if (ErrorHandler.Failed(vsShell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out object host)))
            {
                return;
            }

            if (!(host is IVsInfoBarHost infoBarHost))
            {
                return;
            }

            vsInfoBarHost = infoBarHost;

            InfoBarModel infoBarModel = new InfoBarModel(
                    text,
                    GetActionsItems(dontShowAgainId, actions),
                    icon ?? KnownMonikers.StatusInformation,
                    true);

            this.view = infoBarFactory.CreateInfoBar(infoBarModel);

            // Advise runs before AddInfoBar so clicks and closes on the visible bar reach this
            // object; the cookie is kept for Unadvise.
            this.view.Advise(this, out infoBarEventsCookie);
            Reporting.Log("InfoBar shown", text);
            vsInfoBarHost.AddInfoBar(this.view);
            IsShown = true;
            // Subscribed once per shown bar and removed in Close, so repeated Show and Close
            // cycles do not stack handlers.
            solutionEvents.SolutionClosed += OnSolutionClosed;
            this.OnCloseCallback = onCloseCallback;
        }

        public void Close()
        {
            Close(true);
        }

        public IVsInfoBarUIElement View => view;

        /// <summary>
        /// closeView is false when the platform reports the bar already closed, so only this
        /// object's state is undone. A second call does nothing because view is already null.
        /// </summary>
        private void Close(bool closeView = true)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (view != null)
            {
                if (infoBarEventsCookie != 0)
                {
                    view.Unadvise(infoBarEventsCookie);
                    infoBarEventsCookie = 0;
                }

                if (closeView)
                {
                    view.Close();
                }

                view = null;
                solutionEvents.SolutionClosed -= OnSolutionClosed;
                IsShown = false;
                OnCloseCallback?.Invoke();
            }
        }

        /// <summary>
        /// An iterator, so its body, including the thread check, runs when the items are enumerated
        /// rather than at the call. Caller actions come first, each a hyperlink whose ActionContext
        /// is its delegate; a non-empty dontShowAgainId adds a last link that records the id in
        /// settings and closes the bar.
        /// </summary>
        private IEnumerable<IVsInfoBarActionItem> GetActionsItems(string dontShowAgainId, params KeyValuePair<string, Action>[] actions)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (actions != null)
            {
                foreach (KeyValuePair<string, Action> action in actions)
                {
                    yield return new InfoBarHyperlink(action.Key, action.Value);
                }
            }

            if (dontShowAgainId != null && !string.IsNullOrEmpty(dontShowAgainId))
            {
                yield return new InfoBarHyperlink("Don't show this again", new Action(() =>
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    evviraSettings.DontShowAgain(dontShowAgainId);
                    Close();
                }));
            }
        }

        void IVsInfoBarUIEvents.OnClosed(IVsInfoBarUIElement infoBarUIElement)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Close(false);
        }

        /// <summary>
        /// GetActionsItems stored each link's delegate as its ActionContext, so the cast recovers
        /// that delegate and runs it.
        /// </summary>
        void IVsInfoBarUIEvents.OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ((Action)actionItem.ActionContext).Invoke();
        }

        private void OnSolutionClosed(object sender, string solutionFile)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Close();
        }
    }
}
