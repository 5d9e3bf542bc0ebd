/*
 * Signs in with a GitHub account that is already stored in the IDE's account store. It picks the
 * first stored GitHub account whose base URL host ends with the public instance host, reads that
 * account's token from the credential store, and sends the token to the client manager. It then
 * reads the status back through GetAndSetAuthStatusAsync, which also copies it into GlobalContext.
 * A static semaphore makes sign-ins run one at a time. The store client is fetched once, and its
 * StoreChanged event signs out when the active account is removed and starts a silent sign-in when
 * accounts are added or modified. Dispose unhooks that event and sets a flag so events that arrive
 * later are ignored.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Developer.IdentityService;
using Microsoft.Developer.IdentityService.AccountProvider;
using Microsoft.Developer.IdentityService.StorageService;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using GitHub.Evvira.Auth;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Imaging;


namespace GitHub.Evvira.Auth
{
    /// <summary>
    /// Sign-in manager that uses accounts from the IDE account store instead of device flow.
    /// </summary>
    internal class GithubSignInManager : SignInManager
    {
        /// <summary>
        /// Key in an account's Properties that holds its base URL; IsPublicGithubAccount compares
        /// the host of this URL.
        /// </summary>
        private const string CredentialUrlPropKey = "ProviderBaseUrl";
        private const string PublicInstanceCredentialString = "https://github.com";
        /// <summary>
        /// Static, so every instance shares it; with a count of 1, only one SignInAsync body runs
        /// at a time and the others queue.
        /// </summary>
        private static readonly SemaphoreSlim _signInLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set only when a token is read for an account; cleared by the store-changed handler when
        /// an account with the same UniqueId is removed.
        /// </summary>
        private Account _activeAccount = null;
        /// <summary>
        /// Filled lazily by GetStorageServiceClientAsync, which subscribes the store-changed
        /// handler at the same time; Dispose unsubscribes through this field.
        /// </summary>
        private IStorageServiceClient _storageServiceClient = null;
        /// <summary>
        /// Once true, AccountStoreChangedEventHandler returns at once, so handlers already queued
        /// on the store do nothing.
        /// </summary>
        private bool _disposed;

        internal GithubSignInManager(IEvviraClientManager clientManager) : base(clientManager)
        {
        }

        public override bool UseDeviceFlow => false;

        /// <summary>
        /// The info bar is considered only when the result is NotSignedIn and no UI was requested,
        /// because with showSignInUI the dialog was already offered inside SignInAsync; a null
        /// result skips the info bar and is returned as null.
        /// </summary>
        public override async Task<SignInResult> CheckSignInAsync(bool showSignInUI, bool showGoldBar)
        {
            var result = await this.SignInAsync(showSignInUI, showGoldBar);
            if (result?.Status == AuthStatus.NotSignedIn && !showSignInUI)
            {
                if (showGoldBar)
                {
                    // The info bar is created on the UI thread, so the code switches there first;
                    // shutdown of the shell cancels the switch.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    // The message text also serves as the don't-show-again id; closing the bar
                    // sends dismissed telemetry, and the button starts an interactive sign-in.
                    var infoBar = Diagnostics.Reporting.ShowInfoBar(GoldBarMessages.InitialLoginGithub.message, GoldBarMessages.InitialLoginGithub.message, KnownMonikers.StatusError, IVsOutputWrapper.InfoBarType.Auth, SendAuthNotifyDismissedTelemetry, new KeyValuePair<string, Action>(GoldBarMessages.InitialLoginGithub.action_AddGithubAccount, () =>
                    {
                        OnAddGithubAccountActionClicked();
                    }));

                    // Shown telemetry is sent only when ShowInfoBar reports that it actually
                    // displayed the bar.
                    if (infoBar)
                    {
                        await this.ClientManager.TelemetryAuthNotifyShownAsync(new TelemetryAuthNotifyShownParam(AuthSource.goldbar.ToString()));
                    }
                }
            }
            Diagnostics.Reporting.ReportVerboseStatus(() => "[GitHub] Current Auth Status " + result?.ToString());

            return result;
        }

        /// <summary>
        /// Starts the interactive sign-in and the new-login telemetry as two separate background
        /// jobs that are not awaited, so the telemetry does not wait for the sign-in to finish.
        /// </summary>
        private void OnAddGithubAccountActionClicked()
        {
#pragma warning disable VSTHRD110 // Observe result of async calls
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => { return await SignInAsync(showSignInUI: true, showGoldBar: true); })
                .FileAndForget("CheckSignInAsync");
#pragma warning restore VSTHRD110 // Observe result of async calls

            var param = new TelemetryNewGitHubLoginParam(AuthSource.goldbar.ToString(), AuthType.editorAuth.ToString());
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await this.ClientManager.TelemetryNewGitHubLoginAsync(param);
            }).FileAndForget("OnAddGithubAccountActionClicked");
        }

        /// <summary>
        /// Runs the whole sign-in under _signInLock; the status is re-read from CheckStatusAsync
        /// rather than taken from the token sign-in response.
        /// </summary>
        private async Task<SignInResult> SignInAsync(bool showSignInUI, bool showGoldBar)
        {
            // The wait happens before the try, so a wait cancelled at shutdown throws without
            // calling Release on a lock it never took.
            await _signInLock.WaitAsync(VsShellUtilities.ShutdownToken);
            try
            {
                var authStatus = await this.SignInWithGithubTokenAsync(showSignInUI);
                // Null here means no account or no token was found, so the status is recorded as
                // NotSignedIn without asking the server.
                if (authStatus == null)
                {
                    this.ClientManager.GlobalContext.AuthStatus = AuthStatus.NotSignedIn;
                    return new SignInResult(AuthStatus.NotSignedIn, false);
                }

                // Even a NotAuthorized response from the token sign-in leads to a fresh status
                // check here; the returned result comes from that check.
                var result = await this.GetAndSetAuthStatusAsync();
                Diagnostics.Reporting.ReportVerboseStatus(() => "Attempted sign in activeAccount " + this._activeAccount?.UniqueId);

                if (result?.Status == AuthStatus.OK)
                {
                    // The success info bar appears only when the checked status is OK and the
                    // caller asked for info bars.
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
                // Releasing in finally keeps an exception from leaving the lock held, which would
                // block every later sign-in.
                _signInLock.Release();
            }
        }


        /// <summary>
        /// Unsubscribes only if the store client was ever created; the flag also covers event
        /// callbacks that are already running.
        /// </summary>
        public override void Dispose()
        {
            if (_storageServiceClient != null)
            {
                _storageServiceClient.StoreChanged -= this.AccountStoreChangedEventHandler;
            }
            _disposed = true;
        }

        /// <summary>
        /// Returns null only when no identity or token is found; otherwise it returns the server
        /// response unchanged, including NotSignedIn and NotAuthorized.
        /// </summary>
        private async Task<AuthStatusResponse> SignInWithGithubTokenAsync(bool showSignInUI)
        {
            var identity = await GetGithubIdentityAsync();
            if (identity == null || identity.Token == null)
            {
                // LaunchDialogAsync does nothing when showSignInUI is false, so silent calls end
                // here without UI.
                await LaunchDialogAsync(showSignInUI);
                return null;
            }
            var authStatus = await ClientManager.SignInWithGithubTokenAsync(new GithubTokenParam(identity.Token, identity.Username));
            // NotSignedIn even with a token: the account is marked invalid in the store before the
            // dialog is offered.
            if (authStatus?.Status == AuthStatus.NotSignedIn)
            {
                var storageServiceClient = await GetStorageServiceClientAsync();
                await storageServiceClient.UpdateStateAsync(identity.Account, isValid: false);
                await LaunchDialogAsync(showSignInUI);
            }
            else if (authStatus?.Status == AuthStatus.NotAuthorized)
            {
                // When NotAuthorized, the dialog is offered only if the account's scopes can't be
                // read or don't include "user"; if "user" is present, the response is returned
                // with no dialog.
                GithubAccountProviderAccountProperties.TryGetScopes(identity.Account, out string[] scopes);
                if (scopes == null || !scopes.Contains("user"))
                {
                    await LaunchDialogAsync(showSignInUI);
                }
            }
            return authStatus;
        }

        /// <summary>
        /// Returns null when no public account exists, when its provider is not an
        /// IGithubAccountProviderClient, or when no token is stored; success telemetry is sent
        /// before the identity is returned.
        /// </summary>
        private async Task<GithubIdentity> GetGithubIdentityAsync()
        {
            var activeAccount = await GetActivePublicGithubAccountAsync();
            if (activeAccount == null)
            {
                return null;
            }
            if (await AccountManager.Instance.GetProviderAsync(activeAccount) is IGithubAccountProviderClient client)
            {
                var token = await client.AcquireTokenFromCredentialStoreAsync(activeAccount);
                if (token != null)
                {
                    var param = new TelemetryGitHubLoginSuccessParam(AuthType.editorAuth.ToString());
                    await ClientManager.TelemetryGitHubLoginSuccessAsync(param);

                    // _activeAccount is assigned only here, so it names the account whose token
                    // was last handed to sign-in.
                    this._activeAccount = activeAccount;
                    return new GithubIdentity(token, activeAccount.DisplayInfo.UserName, activeAccount);
                }
            }
            return null;
        }

        private async Task<Account> GetActivePublicGithubAccountAsync()
        {
            var storageServiceClient = await GetStorageServiceClientAsync();
            // The provider filter is set on the cached shared client, so it stays in effect for
            // every later query through that client.
            if (storageServiceClient is IFilteringStorageServiceClient filteringStorageService)
            {
                filteringStorageService.EnabledProviders = new System.Collections.ObjectModel.Collection<Guid>
                {
                    GithubAccountProviderAccountProperties.AccountProviderIdentifier
                };
            }
            // DefaultIfEmpty(null) followed by FirstOrDefault yields null when nothing matches;
            // otherwise the first matching account in store order wins.
            var accounts = (await storageServiceClient.GetAllAccountsAsync())
                .Where(IsPublicGithubAccount)
                .DefaultIfEmpty(null);

            return accounts.FirstOrDefault();
        }

        /// <summary>
        /// Every caller runs inside SignInAsync while holding _signInLock, so the fetch and the
        /// event subscription happen only once.
        /// </summary>
        private async Task<IStorageServiceClient> GetStorageServiceClientAsync()
        {
            if (_storageServiceClient != null) return _storageServiceClient;
            _storageServiceClient = await AccountManager.Instance.GetStoreAsync();
            _storageServiceClient.StoreChanged += this.AccountStoreChangedEventHandler;
            return _storageServiceClient;
        }

        /// <summary>
        /// An account passes only if it is a GitHub account and its base URL host ends with the
        /// host of PublicInstanceCredentialString, compared case-insensitively; a null account or
        /// one without the property fails.
        /// </summary>
        private bool IsPublicGithubAccount(Account account)
        {
            var publicGithubUri = new Uri(PublicInstanceCredentialString);
            if (account == null)
            {
                return false;
            }
            if (!account.IsGithubAccount())
            {
                return false;
            }
            if (account.Properties.TryGetValue(CredentialUrlPropKey, out var baseUrlString))
            {
                var baseUri = new Uri(baseUrlString);
                return baseUri.Host.EndsWith(publicGithubUri.Host, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Called when an account is added, removed, or modified to ensure current auth status
        /// </summary>
        private void AccountStoreChangedEventHandler(object sender, AccountStoreChangedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            // Only the removal of the active account matters: it is cleared and a background
            // sign-out starts, and the loop stops at the first match.
            if (e.RemovedAccounts.Length != 0)
            {
                foreach (Account acc in e.RemovedAccounts)
                {
                    Diagnostics.Reporting.ReportVerboseStatus(() => "An account was removed, active account: $" + this._activeAccount?.UniqueId);
                    if (this._activeAccount?.UniqueId == acc?.UniqueId)
                    {
                        this._activeAccount = default;

                        Diagnostics.Reporting.ReportVerboseStatus(() => "Active account was removed, signing out");

                        ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                        {
                            // GlobalContext is read before the await, and the sign-out status is
                            // stored there, or null when there is no response.
                            var globalContext = this.ClientManager.GlobalContext;
                            var signOutResult = await this.ClientManager.SignOutAsync();
                            globalContext.AuthStatus = signOutResult?.Status;
                        }).FileAndForgetForEvvira("AccountStoreChangedEventHandler");

                        break;
                    }
                }
            }

            // Added and modified accounts both start a silent sign-in with info bars enabled; if
            // both kinds arrive in one event, two sign-ins queue on _signInLock and run one after
            // the other.
            if (e.AddedAccounts.Length != 0)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => "An account was added");
#pragma warning disable VSTHRD110 // Observe result of async calls
                ThreadHelper.JoinableTaskFactory.RunAsync(async () => { return await SignInAsync(showSignInUI: false, showGoldBar: true); })
                    .FileAndForget("CheckSignInAsync");
#pragma warning restore VSTHRD110 // Observe result of async calls
            }

            if (e.ModifiedAccounts.Length != 0)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => "An account was modified, active account: $" + this._activeAccount?.UniqueId);
#pragma warning disable VSTHRD110 // Observe result of async calls
                ThreadHelper.JoinableTaskFactory.RunAsync(async () => { return await SignInAsync(showSignInUI: false, showGoldBar: true); })
                    .FileAndForget("CheckSignInAsync");
#pragma warning restore VSTHRD110 // Observe result of async calls
            }
        }

        /// <summary>
        /// Returns false without touching the UI thread when showSignInUI is false; otherwise it
        /// opens the product key dialog on the UI thread and returns whether the launcher service
        /// was found.
        /// </summary>
        private async Task<bool> LaunchDialogAsync(bool showSignInUI)
        {
            if (showSignInUI == false)
            {
                return false;
            }
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            var launcher = (await ClientManager.ServiceProvider.GetServiceAsync(typeof(SVsProductKeyDialogLauncher))) as IVsProductKeyDialogLauncher;
            if (launcher != null)
            {
                launcher.LaunchProductKeyDialog(null);
            }
            return launcher != null;
        }

        /// <summary>
        /// The Account is kept with the token so the caller can mark it invalid or read its scopes.
        /// </summary>
        private record GithubIdentity(string Token, string Username, Account Account);
    }
}
