namespace GitHub.Evvira;

/// <summary>
/// Status and Message from agent/status.
/// </summary>
/// <param name="Status">begin, warning, report, end, or error.</param>
/// <param name="Message">Message from agent.</param>
public record AgentStatus(ProgressStatus Status, string Message)
{
    /// <summary>
    /// Begin, report and end count as okay; only warning and error do not.
    /// </summary>
    public bool IsNotOkay => Status is ProgressStatus.Warning or ProgressStatus.Error;
}
