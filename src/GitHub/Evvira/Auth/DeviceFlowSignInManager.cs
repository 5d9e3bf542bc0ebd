using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;

namespace GitHub.Evvira.Auth
{
    /// <summary>
    /// Signs in through the agent's device flow: the user enters a code on a web page, and the
    /// agent holds the resulting token.
    /// </summary>
    internal class DeviceFlowSignInManager : SignInManager
    {
        /// <summary>
        /// Static like the editor-account manager's lock, so flows started from the menu, the info
        /// bar and the status check never overlap.
        /// </summary>
        private static readonly SemaphoreSlim _signInLock = new SemaphoreSlim(1, 1);

        internal DeviceFlowSignInManager(IEvviraClientManager clientManager) : base(clientManager)
        {
        }

        public override bool UseDeviceFlow => true;

        /// <summary>
        /// When not signed in, showSignInUI starts the flow at once; otherwise showGoldBar offers
        /// it through an info bar.
        /// </summary>
        public override async Task<SignInResult> CheckSignInAsync(bool showSignInUI, bool showGoldBar)
        {
            var result = await this.GetAndSetAuthStatusAsync();
            if (result?.Status == AuthStatus.NotSignedIn)
            {
                if (showSignInUI)
                {
                    result = await this.SignInAsync(showGoldBar);
                }
                else if (showGoldBar)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    var infoBar = Diagnostics.Reporting.ShowInfoBar(GoldBarMessages.InitialLoginDeviceFlow.message, GoldBarMessages.InitialLoginDeviceFlow.message, KnownMonikers.StatusError, IVsOutputWrapper.InfoBarType.Auth, SendAuthNotifyDismissedTelemetry, new KeyValuePair<string, Action>(GoldBarMessages.InitialLoginDeviceFlow.action_SignInWithDeviceFlow, () =>
                    {
                        OnSignInWithDeviceFlowActionClicked();
                    }));

                    if (infoBar)
                    {
                        await this.ClientManager.TelemetryAuthNotifyShownAsync(new TelemetryAuthNotifyShownParam(AuthSource.goldbar.ToString()));
                    }
                }
            }

            Diagnostics.Reporting.ReportVerboseStatus(() => "[DeviceFlow] Current Auth Status " + result?.ToString());
            return result;
        }

        private void OnSignInWithDeviceFlowActionClicked()
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => await SignInAsync(showGoldBar: true))
                .FileAndForgetForEvvira(nameof(OnSignInWithDeviceFlowActionClicked));

            var param = new TelemetryNewGitHubLoginParam(AuthSource.goldbar.ToString(), AuthType.deviceFlow.ToString());
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await this.ClientManager.TelemetryNewGitHubLoginAsync(param);
            }).FileAndForgetForEvvira(nameof(OnSignInWithDeviceFlowActionClicked));
        }

        private async Task<SignInResult> SignInAsync(bool showGoldBar)
        {
            await _signInLock.WaitAsync(VsShellUtilities.ShutdownToken);
            try
            {
                var response = await this.ClientManager.SignInInitiateAsync();
                if (response == null)
                {
                    return null;
                }

                // The agent answers OK when a token from an earlier flow is still good.
                if (response.Status != AuthStatus.OK)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    // The message is modal, so confirming waits until the user has entered the code.
                    Clipboard.SetText(response.UserCode);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(response.VerificationUri) { UseShellExecute = true });
                    Diagnostics.Reporting.ShowMessage($"Enter the code {response.UserCode} (copied to the clipboard) on the page opened at {response.VerificationUri}, then close this message.");

                    await this.ClientManager.SignInConfirmAsync();
                }

                var result = await this.GetAndSetAuthStatusAsync();
                if (result?.Status == AuthStatus.OK)
                {
                    await this.ClientManager.TelemetryGitHubLoginSuccessAsync(new TelemetryGitHubLoginSuccessParam(AuthType.deviceFlow.ToString()));
                    if (showGoldBar)
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                        this.ShowAuthSuccessGoldBar();
                    }
                }

                return result;
            }
            finally
            {
                _signInLock.Release();
            }
        }

        /// <summary>
        /// Holds no store subscriptions; the agent keeps the token.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
