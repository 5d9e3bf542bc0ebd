using System;
using System.Collections.Generic;
using System.Diagnostics;
using GitHub.Evvira.Models;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace GitHub.Evvira
{
    /// <summary>
    /// Central sink for logging, status text, output-window messages, info bars and error reports;
    /// callers reach it through the static Reporting instance.
    /// </summary>
    public class Diagnostics : IDiagnostics
    {
        private readonly DiagnosticSource _source;
        private readonly AsyncLazy<IEvviraSettings> _settings;
        private readonly AsyncLazy<PanicEndpointSubmitter> _panicEndpoint;
        private readonly IVsOutputWrapper _vsOutputWrapper;
        /// <summary>
        /// Created eagerly so Reporting is never null; tests replace it through
        /// SetTestableInstance.
        /// </summary>
        private static IDiagnostics _instance = new Diagnostics();
        public static IDiagnostics Reporting => _instance;

        private static bool IgnoreFailures = true;

        private bool IsEvviraDebugEnvVarSet { get; }

        public bool IsDevEnvExperimentalInstance { get; set; } = false;

        public bool RunningWithLogFlag { get; set; } = false;

        // Note that this returns true even from our public release, if you ever open a Solution
        // from the Developer PowerShell via `devenv /log .`.
        public bool IsDebug => RunningWithLogFlag || (IsDevEnvExperimentalInstance && Debugger.IsAttached);

        // Tests can set `Diagnostics.Reporting` to something else;
        public static void SetTestableInstance(IDiagnostics testableInstance) => _instance = testableInstance;

        /// <summary>
        /// Synchronous telemetry handler, to (optionally) create an output-log entry and a statusbar entry.
        /// </summary>
        private Diagnostics()
        {
            // For production, you can see our DiagnosticSource activities/events using a command like:
            //   dotnet trace collect --process-id <pid> --providers "GitHub.Evvira"
            //
            // We use this mechanism so as to avoid always showing a "Evvira..." entry on the VS statusbar.
            _source = new DiagnosticListener(Constants.DefaultDiagnosticName);

            // A missing or unparsable variable leaves debugFlag false, since TryParse sets false
            // on failure.
            bool.TryParse(Environment.GetEnvironmentVariable("GITHUB_EVVIRA_DEBUG") ?? "false", out bool debugFlag);
            IsEvviraDebugEnvVarSet = debugFlag;
            _vsOutputWrapper = new VsOutputWrapper();

            // Resolved lazily and only once; yields null when shutdown has begun or the component
            // model cannot supply the settings, so callers must handle null.
            _settings = new AsyncLazy<IEvviraSettings>(async () =>
            {
                IComponentModel componentModel;
                if (!VsShellUtilities.ShutdownToken.IsCancellationRequested && (componentModel = await ServiceProvider.GetGlobalServiceAsync<SComponentModel, IComponentModel>()) != null
                && componentModel.TryResolveDependency(out IEvviraSettings settings))
                {
                    return settings;
                }

                return null;
            }, ThreadHelper.JoinableTaskFactory);

            // Same lazy pattern as the settings: null during shutdown or when no submitter is
            // registered, which makes error reporting skip the send.
            _panicEndpoint = new AsyncLazy<PanicEndpointSubmitter>(async () =>
            {
                IComponentModel componentModel;
                if (!VsShellUtilities.ShutdownToken.IsCancellationRequested
                    && (componentModel = await ServiceProvider.GetGlobalServiceAsync<SComponentModel, IComponentModel>()) != null
                    && componentModel.TryResolveDependency(out PanicEndpointSubmitter submitter))
                {
                    return submitter;
                }

                return null;
            }, ThreadHelper.JoinableTaskFactory);
        }

        /// <summary>
        /// Test constructor; the debug flag comes from the argument, not from the environment
        /// variable.
        /// </summary>
        internal Diagnostics(bool isDebugEnvVarSet, bool isDevEnvExperimentalInstance, bool runningWithLogFlag, AsyncLazy<IEvviraSettings> settings, AsyncLazy<PanicEndpointSubmitter> panicEndpoint, IVsOutputWrapper vsOutputWrapper)
        {
            // For production, you can see our DiagnosticSource activities/events using a command like:
            //   dotnet trace collect --process-id <pid> --providers "GitHub.Evvira"
            //
            // We use this mechanism so as to avoid always showing a "Evvira..." entry on the VS statusbar.
            _source = new DiagnosticListener(Constants.DefaultDiagnosticName);

            IsEvviraDebugEnvVarSet = isDebugEnvVarSet;
            IsDevEnvExperimentalInstance = isDevEnvExperimentalInstance;
            RunningWithLogFlag = runningWithLogFlag;
            _settings = settings;
            _panicEndpoint = panicEndpoint;
            _vsOutputWrapper = vsOutputWrapper;
        }

        /// <summary>
        /// Always writes to the DiagnosticSource; the status path adds output only under /log or
        /// the experimental instance.
        /// </summary>
        public void Log(string name, object value)
        {
            WriteDiagnosticSource(name, value);
            ReportStatus(name, value);
        }

        private void WriteDiagnosticSource(string name, object value)
        {
            _source.Write(name, value);
        }

        private void ReportStatus(string name, object value)
        {
            // Don't clutter the output window with timing details if you're not using /log.
            // But the Dev_Experimental copy of the Extension always wants the info to estimate customer experience.
            if (RunningWithLogFlag || IsDevEnvExperimentalInstance)
            {
                // log is false because WriteDiagnosticSource already received this event by name
                // just above.
                ReportStatusCore(() => $"{name} [{value?.ToString() ?? string.Empty}]", category: Constants.LogLevels.Verbose, log: false);
            }
        }

        public void ReportVerboseStatus(Func<string> message, bool showInStatusBar = false, bool debugFail = false)
        {
            if (RunningWithLogFlag)
            {
                // The status bar is only touched when both /log and the experimental instance
                // apply, even if the caller asked for it.
                ReportStatusCore(message, showInStatusBar: showInStatusBar && IsDevEnvExperimentalInstance, category: Constants.LogLevels.Verbose);
                if (debugFail)
                {
                    // The message is evaluated a second time here, so a delegate with side effects
                    // runs twice.
                    _vsOutputWrapper.ShowErrorDialog(GetMessageTextSafe(message) ?? "null");
                }
            }
        }

        public void ReportError(string entityName, Exception ex, bool failInExp = true)
        {
            ReportError(entityName, $"{ex}", failInExp);
        }

        /// <summary>
        /// Silently does nothing once shutdown has begun, so late errors are neither logged nor
        /// sent.
        /// </summary>
        private void ReportError(string entityName, string message, bool failInExp = true)
        {
            if (VsShellUtilities.ShutdownToken.IsCancellationRequested)
                return;

            ReportStatusCore(() => $"An error occurred for '{entityName}': {message}", category: Constants.LogLevels.Error);

            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                // Awaiting the lazy value with the shutdown token means cancellation during
                // shutdown ends this task without sending.
                if (_panicEndpoint != null && await _panicEndpoint.GetValueAsync(VsShellUtilities.ShutdownToken) is PanicEndpointSubmitter submitter)
                {
                    // The standard channel gets only the entity name; the full message goes only
                    // to the secure channel.
                    submitter.PostToPanicEndpointAsync(TelemetryChannel.Standard, entityName, message: "redacted").Forget();
                    submitter.PostToPanicEndpointAsync(TelemetryChannel.Secure, entityName, message).Forget();
                    Log("Exception details sent to telemetry", entityName);
                }
            });
        }

        /// <summary>
        /// Compiled out of release builds, and with IgnoreFailures true it never breaks even under
        /// a debugger.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void Fail(string message)
        {
            if (!IgnoreFailures && Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// Everyone uses /log and occasional asked to see extra status info.
        /// </summary>
        public void ReportInfo(string message)
        {
            ReportStatus(() => $"[INFO] {message}");
        }

        public void ReportStatus(
            Func<string> message,
            bool showInStatusBar = false,
            bool showOutput = false)
        {
            ReportStatusCore(message, showInStatusBar: showInStatusBar, showOutputWindow: showOutput);
        }

        /// <summary>
        /// Fire-and-forget: returns immediately, and all formatting and UI work happens later on
        /// the main thread.
        /// </summary>
        private void ReportStatusCore(
            Func<string> message,
            bool showInStatusBar = false,
            string category = "",
            bool log = true,
            bool showOutputWindow = false)
        {
            if (VsShellUtilities.ShutdownToken.IsCancellationRequested)
                return;

            ThreadHelper.JoinableTaskFactory
                .RunAsync(async () =>
                {
                    // The delegate runs inside the task, so an expensive message costs nothing
                    // when shutdown already blocked the call.
                    string messageText = GetMessageTextSafe(message);
                    if (messageText is not null)
                    {
                        // Status bar and output window APIs require the UI thread.
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

                        if (log)
                        {
                            // Written before the category prefix is added, so the source sees the
                            // raw text.
                            WriteDiagnosticSource(string.Empty, messageText);
                        }

                        if (!string.IsNullOrEmpty(category))
                        {
                            messageText = $"[{category}] {messageText}";
                        }

                        if (showInStatusBar)
                        {
                            await _vsOutputWrapper.SetStatusBarTextAsync(messageText);
                        }

                        // We only want to show the Output-Window if:
                        // a) the response to this request explicitly wants to (ie, internal devs request an initialization experience), or
                        // b) we've said we want a logging experience, and we've hit an error. /log doesn't always show it,
                        // because it's not always a useful thing for total newcomers, and does a fair amount of window-focus-stealing,
                        // which for those people can be really disconcerting!
                        await _vsOutputWrapper.OutputStringAsync(messageText, showOutputWindow, RunningWithLogFlag);
                    }
                })
                .FileAndForgetForEvvira(nameof(ReportStatusCore));
        }

        public void ShowMessage(string message, System.Windows.MessageBoxImage icon = System.Windows.MessageBoxImage.Asterisk)
        {
            _vsOutputWrapper.ShowMessage(message, icon);
        }

        /// <summary>
        /// Must be called on the UI thread because GetValue blocks on the lazy settings
        /// synchronously.
        /// </summary>
        public bool ShowInfoBar(
            string text,
            string dontShowAgainId,
            ImageMoniker? icon,
            IVsOutputWrapper.InfoBarType infoBarType,
            Action onCloseCallback,
            params KeyValuePair<string, Action>[] actions)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowInfoBar));

            var evviraSettings = _settings?.GetValue();

            // A null dontShowAgainId means always show; without resolved settings nothing is shown
            // and false is returned.
            if (evviraSettings != null && (dontShowAgainId is null || evviraSettings.ShouldShow(dontShowAgainId)))
            {
                return _vsOutputWrapper.ShowInfoBar(
                    text,
                    dontShowAgainId,
                    icon,
                    actions,
                    evviraSettings,
                    infoBarType,
                    onCloseCallback);
            }

            return false;
        }

        public void ShowOutputWindow()
        {
            _vsOutputWrapper.ShowOutputWindow();
        }

        /// <summary>
        /// A throwing message delegate must not break logging, so the exception text becomes the
        /// message instead.
        /// </summary>
        private string GetMessageTextSafe(Func<string> message)
        {
            try
            {
                return message.Invoke();
            }
            catch (Exception ex)
            {
                return "Unable to get status message: " + ex.ToString();
            }
        }

        /// <summary>
        /// Returns null without /log; callers must use a using block or null-check before
        /// disposing.
        /// </summary>
        public IDisposable ReportDuration(string actionName)
        {
            return RunningWithLogFlag
                ? new DisposableActionStopwatch(actionName)
                : null;
        }

        public void ReportCompletionsResult(IReadOnlyList<Completion> completions)
        {
            ReportVerboseStatus(() => $"Completions count='{completions.Count}'", showInStatusBar: true);
            // Each completion's full text is logged, one entry per completion, only for the debug
            // variable or experimental instance.
            if (IsEvviraDebugEnvVarSet || IsDevEnvExperimentalInstance)
            {
                foreach (var completion in completions)
                {
                    ReportStatus(() => $"CompletionText:{Environment.NewLine}{completion.Text}");
                }
            }
        }

        public string GetFaultEventName(string entityName) => $"github/evvira/{entityName}";

#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods
        /// <summary>
        /// Records whether timing started on the UI thread so the reported duration can be told
        /// apart by thread.
        /// </summary>
        private class DisposableActionStopwatch : IDisposable
        {
            private readonly Stopwatch stopwatch;
            private readonly string actionName;
            private readonly bool startedOnMainThread;

            public DisposableActionStopwatch(string actionName)
            {
                this.actionName = actionName;
                startedOnMainThread = ThreadHelper.CheckAccess();
                stopwatch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                stopwatch.Stop();
                // Goes through the static Reporting instance, so a test replacement receives the
                // duration.
                Diagnostics.Reporting.ReportVerboseStatus(() => $"Stopwatch: {actionName} duration='{stopwatch.ElapsedMilliseconds}ms' ({(startedOnMainThread ? "UI" : "Background")})");
            }
        }
    }

#pragma warning restore VSTHRD200 // Use "Async" suffix for async methods
}
