/*
 * Relays diagnostic events into the Visual Studio activity log as information entries. The
 * diagnostic-listener side subscribes this same object to each listener whose name matches the
 * project constant and keeps the subscription. Each key/value event is formatted into one line and
 * logged after switching to the main thread. One OnCompleted serves both interfaces, so completion
 * from either side disposes every subscription.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GitHub.Evvira;

internal class EvviraDiagnosticObserver : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
{
    private readonly IVsActivityLog activityLog;
    private readonly List<IDisposable> subscriptions = new();

    public EvviraDiagnosticObserver(IVsActivityLog activityLog)
    {
        this.activityLog = activityLog;
    }

    public void OnCompleted()
    {
        subscriptions.ForEach(x => x.Dispose());
    }

    public void OnError(Exception error)
    {
    }

    public void OnNext(DiagnosticListener value)
    {
        if (value.Name == Constants.DefaultDiagnosticName)
        {
            subscriptions.Add(value.Subscribe(this));
        }
    }

    /// <summary>
    /// A key "Start" with value "x" logs "Start x"; a non-string value 42 logs "Start [42]" and
    /// null logs "Start []". Only an empty key with an empty string value produces nothing to log.
    /// </summary>
    public void OnNext(KeyValuePair<string, object> value)
    {
        ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            string description = string.Empty;
            if (!string.IsNullOrEmpty(value.Key))
            {
                description = description + value.Key + " ";
            }

            if (value.Value is string s)
            {
                description += s;
            }
            else
            {
                description = description + "[" + (value.Value?.ToString() ?? string.Empty) + "]";
            }

            if (!string.IsNullOrEmpty(description))
            {
                // The activity log is called on the main thread; the shutdown token stops the
                // switch if Visual Studio is closing, and FileAndForget reports failures without
                // blocking the caller.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                activityLog.LogEntry((uint)__ACTIVITYLOG_ENTRYTYPE.ALE_INFORMATION, Constants.DefaultDiagnosticName, description);
            }
        }).FileAndForget("LogEntry");
    }
}
