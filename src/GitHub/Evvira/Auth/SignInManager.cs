/*
 * Base class for sign-in strategies that share one client manager. Subclasses decide how to sign
 * in; GetAndSetAuthStatusAsync asks the server for the status, stores it in GlobalContext and
 * reports it in the status bar. It also provides the success info bar and dismissed telemetry.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GitHub.Evvira.Auth
{
    internal abstract class SignInManager : IDisposable
    {
        private Uri _evviraDocumentationUri = new Uri("https://aka.ms/vsevviracompfirstsug");
        internal readonly IEvviraClientManager ClientManager;

        internal SignInManager(IEvviraClientManager clientManager)
        {
            ClientManager = clientManager;
        }

        public abstract bool UseDeviceFlow { get; }

        public abstract Task<SignInResult> CheckSignInAsync(bool showSignInUI, bool showGoldBar);

        /// <summary>
        /// GlobalContext is updated before the null check, so a missing response leaves it null and
        /// returns null; otherwise, NotAuthorized and OK show resource strings, other statuses show
        /// their enum name, and the result wraps the status.
        /// </summary>
        public async Task<SignInResult> GetAndSetAuthStatusAsync()
        {
            var response = await this.ClientManager.CheckStatusAsync();
            this.ClientManager.GlobalContext.AuthStatus = response?.Status;
            if (response == null)
            {
                return null;
            }
            // The status bar reporting below runs on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (response.Status == AuthStatus.NotAuthorized)
            {
                Diagnostics.Reporting.ReportStatus(() => ThisAssembly.Strings.Auth.NotAuthorized, showInStatusBar: true);
            }
            else if (response.Status == AuthStatus.OK)
            {
                Diagnostics.Reporting.ReportStatus(() => ThisAssembly.Strings.Auth.OK, showInStatusBar: true);
            }
            else
            {
                Diagnostics.Reporting.ReportStatus(() => response.Status.ToString(), showInStatusBar: true);
            }
            return new SignInResult(response.Status);

        }

        /// <summary>
        /// The message doubles as the don't-show-again id; there is no close callback, and the
        /// single button opens the documentation.
        /// </summary>
        public void ShowAuthSuccessGoldBar()
        {
            Diagnostics.Reporting.ShowInfoBar(
                    GoldBarMessages.AuthSuccess.message,
                    GoldBarMessages.AuthSuccess.message,
                    icon: KnownMonikers.StatusInformation,
                    IVsOutputWrapper.InfoBarType.Auth,
                    null,
                    new KeyValuePair<string, Action>(GoldBarMessages.AuthSuccess.action_ReadDocs, () =>
                    {
                        this.OnReadDocsActionClicked();
                    }));

        }

        public void SendAuthNotifyDismissedTelemetry()
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await this.ClientManager.TelemetryAuthNotifyDismissedAsync(GenericParam.Empty);
            }).FileAndForget("SendAuthNotifyDismissedTelemetry");
        }

        private void OnReadDocsActionClicked()
        {
            // Hands the documentation address to the operating system to open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_evviraDocumentationUri.AbsoluteUri));
        }

        /// <summary>
        /// Subclasses unhook their own event subscriptions here.
        /// </summary>
        public abstract void Dispose();

    }
}
