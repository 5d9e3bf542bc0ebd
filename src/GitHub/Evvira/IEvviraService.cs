/*
 * Declares the messages exchanged with the agent: four events for notifications the agent pushes,
 * sign-in and status calls, completion requests, and result-less calls reporting proposal outcomes
 * and telemetry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GitHub.Evvira;

/// <summary>
/// The agent's JSON-RPC surface. EvviraLanguageClient attaches it with a name transform, so
/// CheckStatusAsync goes out as checkStatus; a Task without a result still waits for the reply.
/// </summary>
public interface IEvviraService : IDisposable
{
    event EventHandler<ProgressNotification> StatusNotification;

    event EventHandler<LogNotification> LogMessage;

    event EventHandler<Solution> PanelSolution;

    event EventHandler<SolutionsDone> PanelSolutionsDone;

    Task SetEditorInfoAsync(SetEditorInfoRequest param);

    Task<AuthStatusResponse> CheckStatusAsync(GenericParam param);

    Task<SignInResponse> SignInInitiateAsync(GenericParam param);

    Task<AuthStatusResponse> SignInConfirmAsync(GenericParam param);

    Task<AuthStatusResponse> SignInWithGithubTokenAsync(GithubTokenParam param);

    Task<AuthStatusResponse> SignOutAsync(GenericParam param);

    /// <summary>
    /// Only the three completion requests take a cancellation token; the other calls cannot be
    /// cancelled from here.
    /// </summary>
    Task<GetCompletionsResponse> GetCompletionsAsync(GetCompletionsRequest param, CancellationToken cancellationToken);

    Task<GetCompletionsResponse> GetCompletionsCyclingAsync(GetCompletionsRequest param, CancellationToken cancellationToken);

    Task<GetPanelCompletionsResponse> GetPanelCompletionsAsync(GetPanelCompletionsRequest param, CancellationToken cancellationToken);

    Task NotifyShownAsync(NotifyShownParam param);

    Task NotifyAcceptedAsync(NotifyAcceptedParam param);

    /// <summary>
    /// Rejection takes an array of ids, so several proposals can be rejected in one message, while
    /// shown and accepted each name one.
    /// </summary>
    Task NotifyRejectedAsync(NotifyRejectedParam param);

    Task TelemetryAuthNotifyShownAsync(TelemetryAuthNotifyShownParam param);

    Task TelemetryAuthNotifyDismissedAsync(GenericParam param);

    Task TelemetryNewGitHubLoginAsync(TelemetryNewGitHubLoginParam param);

    Task TelemetryGitHubLoginSuccessAsync(TelemetryGitHubLoginSuccessParam param);
}
