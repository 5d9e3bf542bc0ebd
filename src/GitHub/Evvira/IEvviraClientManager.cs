/*
 * Contract for the component that links the editor client to its language server. It exposes
 * shared services and state, tracks documents, raises server notifications, and wraps server
 * requests for completions, sign-in and telemetry. The sign-in managers reach the server only
 * through this interface.
 */
using GitHub.Evvira.Auth;
using GitHub.Evvira.CSharpFilters;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GitHub.Evvira
{
    /// <summary>
    /// Class that handles interaction between the evvira vsix client and the actual language server or any other type of server
    /// </summary>
    internal interface IEvviraClientManager
    {
        IEvviraSettings Settings { get; }
        /// <summary>
        /// The sign-in managers write the latest AuthStatus here after each check, sign-in or
        /// sign-out.
        /// </summary>
        GlobalContext GlobalContext { get; }
        LanguageMapper LanguageMapper { get; }
        IEditorVersionProvider EditorVersionProvider { get; }
        Lazy<ILanguageClientBroker> LanguageClientBroker { get; }
        AgentProcessOperations AgentProcessOperations { get; }
        /// <summary>
        /// LaunchDialogAsync uses this provider to get the product key dialog launcher.
        /// </summary>
        IAsyncServiceProvider ServiceProvider { get; }
        IGuardedOperations2 GuardedOperations { get; }
        ISemanticPredictionAnalyzer SemanticPredictionAnalyzer { get; }
        ISolutionEvents SolutionEvents { get; }
        ITextDocumentFactoryService TextDocumentFactoryService { get; }

        Task<bool> TryEnsureAgentAsync();

        // Document tracking
        void RegisterDocument(ITextDocument document);
        bool IsTracked(ITextDocument document);
        void OnFocused(ITextDocument document);
        Task OnLoadedAsync();
        Task OnInitializedAsync();
        Task UpdateDocumentTrackingAsync();
        Task<SignInResult> CurrentSignInResultAsync();

        // Events
        event EventHandler<ProgressNotification> StatusNotification;
        event EventHandler<LogNotification> LogMessage;
        event EventHandler<Solution> PanelSolution;
        event EventHandler<SolutionsDone> PanelSolutionsDone;

        // Requests
        Task<GetCompletionsResponse> GetCompletionsAsync(GetCompletionsRequest param, CancellationToken cancellation = default);
        Task<GetCompletionsResponse> GetCompletionsCyclingAsync(GetCompletionsRequest param, CancellationToken cancellation = default);
        Task<GetPanelCompletionsResponse> GetPanelCompletionsAsync(GetPanelCompletionsRequest param, CancellationToken cancellationToken = default);
        /// <summary>
        /// The store-changed handler copies the returned status into GlobalContext, or null if no
        /// response arrives.
        /// </summary>
        Task<AuthStatusResponse> SignOutAsync();
        Task NotifyShownAsync(NotifyShownParam param);
        Task NotifyAcceptedAsync(NotifyAcceptedParam param);
        Task NotifyRejectedAsync(NotifyRejectedParam param);
        /// <summary>
        /// The sign-in managers call these telemetry methods from background jobs that are not
        /// awaited.
        /// </summary>
        Task TelemetryAuthNotifyShownAsync(TelemetryAuthNotifyShownParam param);
        Task TelemetryAuthNotifyDismissedAsync(GenericParam param);
        Task TelemetryNewGitHubLoginAsync(TelemetryNewGitHubLoginParam param);
        Task TelemetryGitHubLoginSuccessAsync(TelemetryGitHubLoginSuccessParam param);
        /// <summary>
        /// Sent the stored token and username; callers use null-conditional access, so a null
        /// response is treated as an unknown status.
        /// </summary>
        Task<AuthStatusResponse> SignInWithGithubTokenAsync(GithubTokenParam param);
        /// <summary>
        /// GetAndSetAuthStatusAsync turns a null response into a null status in GlobalContext and a
        /// null result.
        /// </summary>
        Task<AuthStatusResponse> CheckStatusAsync();
        Task<SignInResponse> SignInInitiateAsync();
        Task<AuthStatusResponse> SignInConfirmAsync();
        Task SetSignInManagerAsync(bool signInWithDeviceFlow, bool signOut, bool showSignInUI, bool showGoldBar);
    }
}
