/*
 * Connects Visual Studio's language-server client to a separately launched agent process and
 * relays editor events to it as notifications. TryInitializeAsync either loads the client through
 * the broker or, once it is loaded and no live service exists, stops it and raises StartAsync
 * again. ActivateAsync launches the process only while InvokeStartAsync has _isStarting set.
 * AttachForCustomMessageAsync then registers local RPC handlers and attaches a typed service proxy
 * to the current ProcessAndConnection. OnServerInitializedAsync sends editor, proxy and auth
 * information. _hostProcess is shared across these calls and swapped with Interlocked, and
 * Shutdown ends the cycle permanently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using ITextDocument = Microsoft.VisualStudio.Text.ITextDocument;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using Newtonsoft.Json.Linq;
using Range = GitHub.Evvira.Range;
using StreamJsonRpc;


namespace GitHub.Evvira
{
    internal class EvviraLanguageClient : ILanguageClient, ILanguageClientCustomMessage2
    {
        /// <summary>
        /// Shared by all instances and returned unchanged by OnServerInitializeFailedAsync each
        /// time initialization fails.
        /// </summary>
        private static readonly InitializationFailureContext _failedInitialization = new InitializationFailureContext() { FailureMessage = ThisAssembly.Strings.LSP.Failed };
        /// <summary>
        /// "any" is the root of the editor content type hierarchy, so the client is registered for
        /// every document type.
        /// </summary>
        private static readonly IEnumerable<string> _contentTypes = new string[] { "any" };
        /// <summary>
        /// Passed with this instance to the broker's LoadAsync in TryInitializeAsync.
        /// </summary>
        private static readonly ILanguageClientMetadata _clientMetadata = new LanguageClientMetadata(_contentTypes);

        internal readonly IEvviraClientManager Factory;

        /// <summary>
        /// Cleared in ActivateAsync and Shutdown. It is set only at the end of
        /// OnServerInitializedAsync, so it is true only between a completed server initialization
        /// and the next activation.
        /// </summary>
        private bool _isInitialized;
        private bool _isShutdown;
        /// <summary>
        /// Ensures Factory.OnLoadedAsync runs after the first broker load of this instance and
        /// never again.
        /// </summary>
        private bool _firstLoad;
        /// <summary>
        /// Gate read by ActivateAsync: only activations that arrive while StartAsync handlers are
        /// running launch a process.
        /// </summary>
        private bool _isStarting;
        /// <summary>
        /// Assigned in AttachForCustomMessageAsync and used by NotifyAsync for all document and
        /// workspace notifications.
        /// </summary>
        internal JsonRpc? _rpc;
        internal ProcessAndConnection? _hostProcess;
        /// <summary>
        /// Null when there is no process, the process has exited, or the attached service is
        /// missing or disposed.
        /// </summary>
        internal IEvviraService? Service => _hostProcess?.Service;

        /// <summary>
        /// Initializes a new instance of the <see cref="EvviraLanguageClient"/> class.
        /// </summary>
        internal EvviraLanguageClient(IEvviraClientManager factory)
        {
            Factory = factory;
        }

        /// <summary>
        /// Does nothing after Shutdown. If StartAsync has no handlers, the client has not been
        /// loaded yet, so it asks the broker to load it. If it is loaded but has no live service,
        /// it stops and restarts the connection. If a live service exists, nothing happens.
        /// </summary>
        internal async Task TryInitializeAsync()
        {
            if (_isShutdown)
            {
                return;
            }

            // Set before any work, so it stays true even if the load below fails.
            Factory.GlobalContext.HasInitializationStarted = true;

            if (StartAsync == null)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => "TryInitializeAsync => StartAsync is null");

                try
                {
                    // Held false while the broker loads the client. The finally block sets it back
                    // to true whether LoadAsync succeeds or throws.
                    Factory.GlobalContext.IsLspInitialized = false;

                    await Factory.LanguageClientBroker.Value.LoadAsync(_clientMetadata, this);

                    if (!_firstLoad)
                    {
                        // Set before awaiting OnLoadedAsync, so a reentrant call during that await
                        // does not run it a second time.
                        _firstLoad = true;

                        await Factory.OnLoadedAsync();
                    }
                }
                finally
                {
                    Factory.GlobalContext.IsLspInitialized = true;
                }
            }
            else if (Service == null)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => "TryInitializeAsync => Service is null");
                // Stop runs first, so the old connection is torn down before StartAsync asks
                // Visual Studio for a new one.
                await StopAsync.InvokeAsync(this, EventArgs.Empty);
                await InvokeStartAsync();
            }
        }

        /// <summary>
        /// Invokes the <see cref="StartAsync"/> event wile setting the <see cref="_isStarting"/> flag.
        /// This will initiate another connection request, which <see cref="ActivateAsync"/> will respond to.
        /// </summary>
        private async Task InvokeStartAsync()
        {
            // _isStarting is true only while StartAsync handlers run. The finally block clears it
            // even if a handler throws, so later activations that do not come from here return no
            // connection.
            try
            {
                _isStarting = true;
                await StartAsync.InvokeAsync(this, EventArgs.Empty);
            }
            finally
            {
                _isStarting = false;
            }
        }

        public string Name => "Evvira";

        public IEnumerable<string>? ConfigurationSections => null;

        /// <summary>
        /// Sent in the initialize request and enables completions in the server's editor features.
        /// </summary>
        public object? InitializationOptions => new { editorFeatures = new { completions = true } };

        public IEnumerable<string>? FilesToWatch => null;

        /// <summary>
        /// Visual Studio shows no notification of its own on failure. OnServerInitializeFailedAsync
        /// logs the exception and stops the client instead.
        /// </summary>
        public bool ShowNotificationOnInitializeFailed => false;

        /// <summary>
        /// Handlers are attached when the broker loads the client, so TryInitializeAsync treats a
        /// null event as "not loaded yet".
        /// </summary>
        public event AsyncEventHandler<EventArgs>? StartAsync;
        public event AsyncEventHandler<EventArgs>? StopAsync;

        [SuppressMessage("Usage", "VSTHRD002:Avoid problematic synchronous waits", Justification = "Consistent with how LSP is done")]
        public async Task<Connection?> ActivateAsync(CancellationToken token)
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => nameof(ActivateAsync));

            // A new connection must pass through OnServerInitializedAsync again before the client
            // counts as initialized.
            _isInitialized = false;

            await Factory.UpdateDocumentTrackingAsync();

            // The previous process is always disposed, and so killed, even when this call then
            // returns null.
            Interlocked.Exchange(ref _hostProcess, null)?.Dispose();

            if (!_isStarting)
            {
                return null;
            }

            ProcessAndConnection? hostProcess = null;
            try
            {
                // TryCreate throws when the agent cannot be started. The failure path disables the
                // current instance and returns no connection.
                hostProcess = ProcessAndConnection.TryCreate(this);
            }
            catch (Exception e)
            {
                await AgentFailedToLaunchAsync(e);
                return null;
            }
            // Installs the new process only if the slot is still empty after the exchange above.
            // If another activation filled it during the await, this process is disposed and the
            // call throws.
            var previousProcess = Interlocked.CompareExchange(ref _hostProcess, hostProcess, null);
            if (previousProcess is not null)
            {
                Diagnostics.Reporting.Log("LSP", "Recursive calls to ActivateAsync");
                hostProcess.Dispose();
                throw new InvalidOperationException("Recursive calls to ActivateAsync");
            }
            // The connection reads from the agent's standard output and writes to its standard
            // input.
            return hostProcess.Connection;
        }

        public async Task OnLoadedAsync()
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => nameof(OnLoadedAsync));

            // some VS components will only query for the language server after its been loaded, which can
            // cause ActivateAsync to be called again. So retrigger the start up process.
            await InvokeStartAsync();
        }

        [SuppressMessage("Usage", "VSTHRD102:Implement internal logic asynchronously", Justification = "Consistent with how _other LSPs are done")]
        public async Task OnServerInitializedAsync()
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => nameof(OnServerInitializedAsync));

            // Nothing is sent until a live service has been attached by
            // AttachForCustomMessageAsync.
            var service = _hostProcess?.Service;
            if (service is null)
            {
                return;
            }

            // Editor info and the initial auth check are sent only when an editor version is
            // available. _isInitialized is set either way.
            if (await Factory.EditorVersionProvider.GetEditorVersionAsync() is { } editorVersion)
            {
                await service.SetEditorInfoAsync(new SetEditorInfoRequest(
                    new NameVersion("VisualStudio", editorVersion),
                    new NameVersion("evvira-vs", ThisAssembly.Project.Version),
                    GetProxySettings()));
                await SetInitialAuthStatusAsync(service);
            }

            _isInitialized = true;

            await Factory.OnInitializedAsync();
        }

        public async Task<InitializationFailureContext> OnServerInitializeFailedAsync(ILanguageClientInitializationInfo initializationState)
        {
            var stillStartingLsp = initializationState.InitializationException is not null;
            if (initializationState.InitializationException is not null)
            {
                Factory.GuardedOperations.LogException(this, initializationState.InitializationException);
                Diagnostics.Reporting.ReportError("LSP", initializationState.InitializationException, stillStartingLsp);
            }

            // Stops the client so Visual Studio tears down the failed connection. The same static
            // failure context is returned every time.
            await StopAsync.InvokeAsync(this, EventArgs.Empty);

            return _failedInitialization;
        }

        public object? MiddleLayer => null;

        public object? CustomMessageTarget => null;

        public Task AttachForCustomMessageAsync(JsonRpc rpc)
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => nameof(AttachForCustomMessageAsync));

            // Kept even when no service is attached below, so NotifyAsync can still send
            // notifications over it.
            _rpc = rpc;

            // The pattern is true when _hostProcess is null or already has a live Service.
            // Attachment therefore runs only for a process whose Service reads null, meaning none
            // was set, it was disposed, or the process exited.
            if (_hostProcess is not { Service: null })
            {
                return Task.CompletedTask;
            }

            try
            {
                // The rpc is already listening, and StreamJsonRpc rejects AddLocalRpcMethod on a
                // listening instance unless this flag is set.
                rpc.AllowModificationWhileListening = true;

                // There is not way to register these additional calls with the LSP client outside of this method, so might as well add them now.
                rpc.AddLocalRpcMethod(
                    "statusNotification",
                    new Action<ProgressStatus, string?>((status, message) =>
                    {
                        // With no message, an Error status gets a fixed explanatory text and every
                        // other status gets an empty string.
                        Factory.GlobalContext.AgentStatus = new AgentStatus(status, message ?? (status == ProgressStatus.Error ? "GitHub Evvira is disabled due to an error. Please update to the latest version and try again." : string.Empty));

                        // Error, Warning and Inactive are reported at normal level, and all other
                        // statuses only at verbose level.
                        if (status == ProgressStatus.Error || status == ProgressStatus.Warning || status == ProgressStatus.Inactive)
                        {
                            Diagnostics.Reporting.ReportStatus(() => GetStatusNotificationMessage(status, message), true);
                        }
                        else
                        {
                            Diagnostics.Reporting.ReportVerboseStatus(() => GetStatusNotificationMessage(status, message));
                        }

                        StatusNotification?.Invoke(this, new ProgressNotification(status, message));
                    }));

                // These handlers raise this class's events directly, in addition to the
                // proxy-event forwarding hooked up below.
                rpc.AddLocalRpcMethod("LogMessage", new Action<LogLevel, string, string, string[]>(
                    (LogLevel level, string message, string metadataStr, string[] extra) =>
                    {
                        Diagnostics.Reporting.ReportStatus(() => message, false);
                        LogMessage?.Invoke(this, new LogNotification(level, message, metadataStr, extra));
                    }));

                rpc.AddLocalRpcMethod("PanelSolution", new Action<string, Range, string, string, double, string>(
                    (string panelId, Range range, string completionText, string displayText, double score, string solutionId) =>
                    {
                        PanelSolution?.Invoke(this, new Solution(panelId, solutionId, completionText, range, displayText, score));
                    }));

                // Registered under the same name with one extra integer parameter, so the server
                // may send this notification with six or seven arguments.
                rpc.AddLocalRpcMethod("PanelSolution", new Action<string, Range, string, string, double, string, int>(
                    (string panelId, Range range, string completionText, string displayText, double score, string solutionId, int docVersion) =>
                    {
                        PanelSolution?.Invoke(this, new Solution(panelId, solutionId, completionText, range, displayText, score));
                    }));

                rpc.AddLocalRpcMethod("PanelSolutionsDone", new Action<string, string>(
                    (string panelId, string status) =>
                    {
                        PanelSolutionsDone?.Invoke(this, new SolutionsDone(panelId, status));
                    }));

                // Every .NET method and event name on the proxy goes through NormalizeName; for
                // example CheckStatusAsync is sent as checkStatus.
                var service = rpc.Attach<IEvviraService>(new JsonRpcProxyOptions()
                {
                    EventNameTransform = NormalizeName,
                    MethodNameTransform = NormalizeName,
                });

                // SetService unhooks and disposes any service the process held before.
                _hostProcess.SetService(service);

                // Proxy events are re-raised as this client's events through the On* handlers, and
                // UnhookService detaches the same four.
                service.LogMessage += OnLogMessage;
                service.PanelSolution += OnPanelSolution;
                service.PanelSolutionsDone += OnPanelSolutionsDone;
                service.StatusNotification += OnStatusNotification;

                // Logs the path, as a file URI, of each trace listener that writes to a file
                // stream.
                foreach (var file in rpc.TraceSource.Listeners
                    .OfType<TextWriterTraceListener>()
                    .Where(x => x.Writer is StreamWriter)
                    .Select(x => (StreamWriter)x.Writer)
                    .Where(x => x.BaseStream is FileStream)
                    .Select(x => ((FileStream)x.BaseStream).Name))
                {
                    Diagnostics.Reporting.Log("LSP", new Uri(file).ToString());
                }
            }
            catch (Exception ex)
            {
                Factory.GuardedOperations.LogException(this, ex);
                Diagnostics.Reporting.ReportError(nameof(AttachForCustomMessageAsync), ex, true);
                // Rethrown after logging, so the caller sees the attach failure.
                throw;
            }

            return Task.CompletedTask;
        }

        public void Shutdown()
        {
            // From here on TryInitializeAsync returns immediately, so the client is never
            // restarted.
            _isShutdown = true;
            _isInitialized = false;

            // Shutdown is synchronous, so it blocks on the joinable task factory until the
            // StopAsync handlers finish.
            Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.Run(async () => await StopAsync.InvokeAsync(this, EventArgs.Empty));

            // The process is killed only after the stop handlers have run.
            Interlocked.Exchange(ref _hostProcess, null)?.Dispose();
        }

        /// <summary>
        /// Called by SetService just before it disposes a replaced service. Ignores null.
        /// </summary>
        internal void UnhookService(IEvviraService service)
        {
            if (service != null)
            {
                service.LogMessage -= OnLogMessage;
                service.PanelSolution -= OnPanelSolution;
                service.PanelSolutionsDone -= OnPanelSolutionsDone;
                service.StatusNotification -= OnStatusNotification;
            }
        }

        public event EventHandler<ProgressNotification>? StatusNotification;
        public event EventHandler<LogNotification>? LogMessage;
        public event EventHandler<Solution>? PanelSolution;
        public event EventHandler<SolutionsDone>? PanelSolutionsDone;

        public bool IsAttached => _hostProcess?.Service is not null;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Reports the content types given and the default client name "Evvira" to the broker.
        /// </summary>
        record LanguageClientMetadata(IEnumerable<string> ContentTypes, string ClientName = "Evvira") : ILanguageClientMetadata;

        /// <summary>
        /// Owns one launched agent process, the Connection over its stdio, and the service proxy
        /// attached to that connection. Dispose releases the service and kills the process.
        /// </summary>
        internal class ProcessAndConnection
            : IDisposable
        {
            private readonly EvviraLanguageClient _client;
            private readonly System.Diagnostics.Process _process;
            internal readonly Connection Connection;
            internal IEvviraService? _service;
            /// <summary>
            /// Kept as an int so Dispose can test and set it atomically. A value of 1 means the
            /// process exited or was disposed.
            /// </summary>
            private int _hasExited;

            internal IEvviraService? Service
            {
                get
                {
                    // Either the exit flag or Process.HasExited makes the service count as gone.
                    if (_hasExited == 1 || _process.HasExited)

                    {
                        return null;
                    }

                    var service = _service;
                    // Only a service implementing IDisposableObservable that is not yet disposed
                    // is returned. Any other object is treated as absent.
                    if (service is Microsoft.IDisposableObservable { IsDisposed: false })
                    {
                        return service;
                    }

                    return null;
                }
            }

            public static ProcessAndConnection TryCreate(EvviraLanguageClient client)
            {
                // Both a process and a true validity flag are required. Otherwise creation throws
                // and the process is not wrapped.
                client.Factory.AgentProcessOperations.StartAgentProcess(out var process, out var hasValidEvviraAgent);

                if (process is not null && hasValidEvviraAgent)
                {
                    return new ProcessAndConnection(process, client);
                }
                else
                {
                    throw new InvalidOperationException("Unable to start agent");
                }
            }

            public ProcessAndConnection(System.Diagnostics.Process process, EvviraLanguageClient client)
            {
                _client = client;
                _process = process;
                Connection = new Microsoft.VisualStudio.LanguageServer.Client.Connection(_process.StandardOutput.BaseStream, _process.StandardInput.BaseStream);
                // OnProcessExited sets the exit flag, so Service starts returning null.
                process.Exited += OnProcessExited;

                Diagnostics.Reporting.Log("LSP", $"Activated ({GetHashCode()})");
                Diagnostics.Reporting.Log("LSP", "Debug Server: http://localhost:8180");
                Diagnostics.Reporting.Log("LSP", $"Process: {process.Id}");
            }

            public void Dispose()
            {
                // The service is unhooked and disposed before the process is killed.
                SetService(null);

                // The exchange lets Kill run at most once. If OnProcessExited already stored 1,
                // the exchange returns 1 and no kill is attempted.
                if (Interlocked.Exchange(ref _hasExited, 1) == 0)
                {
                    try
                    {
                        _process.Kill();
                    }
                    catch (Exception)

                    {
                        // Ignore exceptions if process does not exit
                    }
                }
            }

            internal void SetService(IEvviraService? service)
            {
                // The atomic swap means each caller disposes exactly the service it replaced, even
                // when calls overlap.
                var previousService = Interlocked.Exchange(ref _service, service);
                if (previousService is not null)
                {
                   try
                   {
                       _client.UnhookService(previousService);
                       previousService.Dispose();
                   }
                   catch (Exception)

                   {
                       // Ignore exceptions if service does not dispose
                   }
                }
            }

            private void OnProcessExited(object? sender, EventArgs e)
            {
                _hasExited = 1;
            }
        }

        /// <summary>
        /// Logs the launch error, stops the client, and sets an error AgentStatus carrying the
        /// exception message. When a settings object exists, it also disables the current instance.
        /// </summary>
        private async Task AgentFailedToLaunchAsync(Exception err)
        {
            Factory.GuardedOperations.LogException(this, err);
            Diagnostics.Reporting.ReportError("Evvira Agent", err, true);
            Diagnostics.Reporting.Log("Evvira is now disabled. Fix the following error and restart Visual Studio:", err.Message);

            await StopAsync.InvokeAsync(this, EventArgs.Empty);
            Factory.GlobalContext.AgentStatus = new AgentStatus(ProgressStatus.Error, "GitHub Evvira is disabled due to an error: " + err.Message);

            if (Factory.Settings != null)
            {
                await Factory.Settings.DisableCurrentInstanceAsync();
            }
        }

        private string GetStatusNotificationMessage(ProgressStatus status, string message)
        {
            // For example, Warning with message "low" gives "statusNotification: Warning: low",
            // and an empty message gives "statusNotification: Warning".
            var msg = !string.IsNullOrEmpty(message) ? $"{status}: {message}" : status.ToString();
            msg = $"statusNotification: {msg}";
            return msg;
        }

        /// <summary>
        /// Lowercases the first character and drops a trailing "Async": "LogMessage" becomes
        /// "logMessage" and "CheckStatusAsync" becomes "checkStatus". An empty name throws at
        /// name[0].
        /// </summary>
        private string NormalizeName(string name)
        {
            var n = name;
            if (char.IsUpper(name[0]))
            {
                n = char.ToLowerInvariant(name[0]) + name.Substring(1, name.Length - 1);
            }

            if (n.EndsWith("Async"))
            {
                return n.Substring(0, n.Length - 5);
            }

            return n;
        }

        private NetworkProxySettings? GetProxySettings()
        {
            // Used only as a probe to ask the system proxy which proxy, if any, applies to
            // outbound web requests.
            var uri = new Uri("http://github.com");
            var systemProxy = WebRequest.GetSystemWebProxy();
            if (systemProxy is not null && !systemProxy.IsBypassed(uri))
            {
                var localProxy = systemProxy.GetProxy(uri);

                // GetProxy returns the same URI when no proxy applies, and in that case no proxy
                // settings are sent.
                if (localProxy is not null && localProxy != uri)
                {
                    // The third value is the negation of
                    // AcceptNonTrustedCertificatesAutomatically, or null when there is no settings
                    // object.
                    return new NetworkProxySettings(localProxy.Host, localProxy.Port, Factory.Settings is not null ? !Factory.Settings.AcceptNonTrustedCertificatesAutomatically : null);
                }
            }

            return null;
        }

        /// <summary>
        /// Only RemoteInvocationException is handled: it clears AuthStatus, sets an error
        /// AgentStatus and disables the instance. Other exceptions reach the caller.
        /// </summary>
        private async Task SetInitialAuthStatusAsync(IEvviraService service)
        {
            try
            {
                var result = await service.CheckStatusAsync(GenericParam.Empty);
                Factory.GlobalContext.AuthStatus = result?.Status;
            }
            catch (RemoteInvocationException e)
            {
                Factory.GuardedOperations.LogException(this, e);
                Diagnostics.Reporting.ReportError("SetInitialAuthStatusAsync", e, true);
                Diagnostics.Reporting.Log("Evvira is now disabled. Fix the following error and restart Visual Studio:", e.Message);
                Factory.GlobalContext.AuthStatus = null;
                Factory.GlobalContext.AgentStatus = new AgentStatus(ProgressStatus.Error, "GitHub Evvira is disabled due to an error: " + e.Message);
                if (Factory.Settings != null)
                {
                    await Factory.Settings.DisableCurrentInstanceAsync();
                }
            }
        }

        internal Task OnOpenedAsync(ITextDocument textDocument, string? filePath = null)
        {
            // An explicit filePath replaces the document path for the URI, but the language lookup
            // still uses the extension of textDocument.FilePath. Paths that are not absolute send
            // nothing.
            if (!Uri.TryCreate(filePath ?? textDocument.FilePath, UriKind.Absolute, out var fileUri))
            {
                return Task.CompletedTask;
            }

            // didOpen carries the full current text together with the current snapshot's version
            // number.
            return NotifyAsync(
                "textDocument/didOpen",
                new
                {
                    textDocument = new LSPVersionedDocumentWithContent(
                        fileUri.ToString(),
                        textDocument.TextBuffer.CurrentSnapshot.Version.VersionNumber,
                        Factory.LanguageMapper.GetLanguage(textDocument.TextBuffer.ContentType, Path.GetExtension(textDocument.FilePath).TrimStart('.')).Identifier,
                        textDocument.TextBuffer.CurrentSnapshot.GetText()),
                });
        }

        internal Task OnClosedAsync(ITextDocument textDocument, string? filePath = null)
        {
            if (!Uri.TryCreate(filePath ?? textDocument.FilePath, UriKind.Absolute, out var fileUri))
            {
                return Task.CompletedTask;
            }

            return NotifyAsync("textDocument/didClose", new { textDocument = new LSPDocument(fileUri.ToString()) });
        }

        internal Task OnFocusedAsync(ITextDocument textDocument)
        {
            if (!Uri.TryCreate(textDocument.FilePath, UriKind.Absolute, out var fileUri))
            {
                return Task.CompletedTask;
            }

            return NotifyAsync("textDocument/didFocus", new { textDocument = new LSPDocument(fileUri.ToString()) });
        }

        internal Task OnWorkspaceFolderOpenedAsync(string workspaceFolder)
        {
            if (!Uri.TryCreate(workspaceFolder, UriKind.Absolute, out var fileUri))
            {
                return Task.CompletedTask;
            }

            return NotifyAsync("vs/didAddWorkspaceFolder", new { uri = fileUri.ToString() });
        }

        internal Task OnWorkspaceFolderClosedAsync(string workspaceFolder)
        {
            if (!Uri.TryCreate(workspaceFolder, UriKind.Absolute, out var fileUri))
            {
                return Task.CompletedTask;
            }

            return NotifyAsync("vs/didRemoveWorkspaceFolder", new { uri = fileUri.ToString() });
        }

        internal Task OnTextBufferChangedAsync(ITextDocument textDocument, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            if (!Uri.TryCreate(textDocument.FilePath, UriKind.Absolute, out var fileUri))
            {
                return Task.CompletedTask;
            }

            var changes = new List<LSPChange>(e.Changes.Count);
            // All ranges are measured in the Before snapshot. Listing the changes last-first means
            // applying them in order never shifts a range still to come; for example, edits at
            // offsets 5 and 20 are sent as 20, then 5.
            for (int i = e.Changes.Count - 1; i >= 0; i--)
            {
                var change = e.Changes[i];
                var startLine = e.Before.GetLineFromPosition(change.OldSpan.Start);
                // A column is the offset from the line start; for example, a span starting at
                // position 47 on a line that starts at 40 gives column 7.
                var startOff = change.OldSpan.Start - startLine.Start.Position;
                var endLine = e.Before.GetLineFromPosition(change.OldSpan.End);
                var endOff = change.OldSpan.End - endLine.Start.Position;
                changes.Add(new LSPChange(
                    new LSPRange(
                        new LSPPosition(startLine.LineNumber, startOff),
                        new LSPPosition(endLine.LineNumber, endOff)),
                    change.OldSpan.Length,
                    change.NewText));
            }

            return NotifyAsync(
                "textDocument/didChange",
                new
                {
                    textDocument = new LSPVersionedDocument(fileUri.ToString(), e.After.Version.VersionNumber),
                    contentChanges = changes,
                });
        }

        private async Task NotifyAsync(string method, object args)
        {
            // A null or disposed rpc makes the comparison false, so the notification is silently
            // skipped.
            if (_rpc?.IsDisposed == false)
            {
                Diagnostics.Reporting.ReportVerboseStatus(() => $"JsonRpc.NotifyWithParameterObjectAsync: '{method}'");
                await _rpc.NotifyWithParameterObjectAsync(method, args);
            }
        }

        /// <summary>
        /// Re-raises proxy events with this client, not the proxy, as sender.
        /// </summary>
        private void OnStatusNotification(object? sender, ProgressNotification e)
        {
            this.StatusNotification?.Invoke(this, e);
        }

        private void OnPanelSolutionsDone(object? sender, SolutionsDone e)
        {
            this.PanelSolutionsDone?.Invoke(this, e);
        }

        private void OnPanelSolution(object? sender, Solution e)
        {
            this.PanelSolution?.Invoke(this, e);
        }

        private void OnLogMessage(object? sender, LogNotification e)
        {
            this.LogMessage?.Invoke(this, e);
        }
    }
}
