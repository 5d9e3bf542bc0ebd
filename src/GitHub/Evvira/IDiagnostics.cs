/*
 * Reporting contract for logging, errors, status text, timing, info bars and message boxes used
 * throughout the client.
 */
using GitHub.Evvira;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Windows;

public interface IDiagnostics
{
    bool IsDevEnvExperimentalInstance { get; set; }

    bool RunningWithLogFlag { get; set; }

    bool IsDebug { get; }

    string GetFaultEventName(string entityName);

    void Log(string name, object value);

    /// <summary>
    /// Returns a disposable; the duration covers the span until it is disposed.
    /// </summary>
    IDisposable ReportDuration(string actionName);

    void ReportCompletionsResult(IReadOnlyList<Completion> completions);

    void ReportError(string entityName, Exception ex, bool failInExp = true);

    void ReportInfo(string message);

    void ReportStatus(Func<string> message, bool showInStatusBar = false, bool showOutput = false);

    /// <summary>
    /// Messages are passed as delegates, so callers do not build text that may never be shown.
    /// </summary>
    void ReportVerboseStatus(Func<string> message, bool showInStatusBar = false, bool debugFail = false);

    /// <summary>
    /// Returns whether the bar was shown; CheckSignInAsync sends shown telemetry only on true.
    /// </summary>
    bool ShowInfoBar(string text, string dontShowAgainId, ImageMoniker? icon, IVsOutputWrapper.InfoBarType infoBarType = IVsOutputWrapper.InfoBarType.None, Action onCloseCallback = null, params KeyValuePair<string, Action>[] actions);

    void ShowMessage(string message, MessageBoxImage icon = MessageBoxImage.Information);

    void ShowOutputWindow();
}
