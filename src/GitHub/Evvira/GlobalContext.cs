using System.ComponentModel.Composition;

using static GitHub.Evvira.Diagnostics;

namespace GitHub.Evvira;

/// <summary>
/// Shared gives one instance per container, so every importer sees the same state and subscribers.
/// </summary>
[Export(typeof(GlobalContext))]
[PartCreationPolicy(CreationPolicy.Shared)]
public class GlobalContext
{
    // backing fields
    private bool hasInitializationStarted;
    private bool lspInitialized;
    private AgentStatus? agentStatus;
    private AuthStatus? authStatus;

    /// <summary>
    /// Event that will become set as soon as the initialization process starts and
    /// before any of the dependency component exports are resolved.
    /// </summary>
    public event HasInitializationStartedChanged? HasInitializationStartedChanged;

    /// <summary>
    /// Event that will become set when the LSP agent has been fully initialized and
    /// is ready for use.
    /// </summary>
    public event IsLspInitializedChanged? IsLspInitializedChanged;

    /// <summary>
    /// Event that will become triggered to indicate overall agent status.
    /// </summary>
    public event AgentStatusChanged? AgentStatusChanged;

    /// <summary>
    /// Event that will become triggered when the LSP server authentication status changes.
    /// </summary>
    public event AuthStatusChanged? AuthStatusChanged;

    /// <summary>
    /// Indicates whether initialization has started.
    /// </summary>
    public bool HasInitializationStarted
    {
        get => hasInitializationStarted;
        set
        {
            // Assigning the current value raises no event; handlers see only real changes.
            if (hasInitializationStarted != value)
            {
                // The field is set before the event, so handlers reading the property get the new
                // value.
                hasInitializationStarted = value;
                OnHasInitializationStartedChanged(value);
            }
        }
    }

    /// <summary>
    /// Indicates whether the LSP agent has been initialized and is ready for use.
    /// </summary>
    public bool IsLspInitialized
    {
        get => lspInitialized;
        set
        {
            if (lspInitialized != value)
            {
                lspInitialized = value;
                OnIsLspInitializedChanged(value);
            }
        }
    }

    /// <summary>
    /// Report overall agent status (readiness / setting up / need support).
    /// </summary>
    internal AgentStatus? AgentStatus
    {
        get => agentStatus;
        set
        {
            // Records compare by Status and Message, so an equal new instance raises no event.
            if (agentStatus != value)
            {
                agentStatus = value;
                OnAgentStatusChanged(value);
            }
        }
    }

    /// <summary>
    /// Report LSP server authentication status.
    /// </summary>
    public AuthStatus? AuthStatus
    {
        get => authStatus;
        set
        {
            if (authStatus != value)
            {
                authStatus = value;
                // Reported before handlers run, using the already updated field.
                Reporting.ReportStatus(() => $"Auth Status: {authStatus}", false, true);
                OnAuthStatusChanged(value);
            }
        }
    }

    /// <summary>
    /// Handlers run synchronously on the setter's thread; an exception escapes the setter after the
    /// field has changed.
    /// </summary>
    private void OnHasInitializationStartedChanged(bool value) => HasInitializationStartedChanged?.Invoke(this, value);

    private void OnIsLspInitializedChanged(bool value) => IsLspInitializedChanged?.Invoke(this, value);

    private void OnAgentStatusChanged(AgentStatus? value) => AgentStatusChanged?.Invoke(this, value);

    private void OnAuthStatusChanged(AuthStatus? value) => AuthStatusChanged?.Invoke(this, value);
}
