/*
 * Shared enums and change delegates for authentication, formatting and cancellation used across
 * the client and its server messages.
 */
using GitHub.Evvira.Auth;
using GitHub.Evvira.RuntimeInsights;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    public enum AuthType
    {
        editorAuth,
        deviceFlow
    }

    public enum AuthSource
    {
        toast,
        goldbar,
        menu,
    }

    /// <summary>
    /// The sign-in managers act on these values: OK brings up the success bar, and NotSignedIn and
    /// NotAuthorized decide whether the sign-in dialog or info bar is offered.
    /// </summary>
    public enum AuthStatus
    {
        OK,
        MaybeOK,
        NotSignedIn,
        NotAuthorized,
        FailedToGetToken,
        TokenInvalid
    }

    public enum FormatOption
    {
        None,
        Selection,
        Document
    }

    public enum CancellationReason
    {
        /// <summary>
        /// JsonRpcEnum sets the name each value takes in JSON-RPC messages, which differs from the
        /// C# name in casing.
        /// </summary>
        [JsonRpcEnum("documentVersionMismatch")]
        DocumentVersionMismatch,
        [JsonRpcEnum("requestCancelled")]
        RequestCancelled,
        [JsonRpcEnum("otherFailure")]
        OtherFailure,
        [JsonRpcEnum("evviraNotAvailable")]
        EvviraNotAvailable,
    }

    /// <summary>
    /// Nullable because GlobalContext can receive a null status when the server gives no response.
    /// </summary>
    public delegate void AuthStatusChanged(object sender, AuthStatus? newValue);
    public delegate void AgentStatusChanged(object sender, AgentStatus newValue);
    public delegate void HasInitializationStartedChanged(object sender, bool newValue);
    public delegate void IsLspInitializedChanged(object sender, bool newValue);

    public enum AlreadySignedInWithDeviceFlowOption
    {
        None,
        OK,
        NotSignedIn
    }
}
