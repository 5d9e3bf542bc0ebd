/*
 * Connects editor events to a background language server through a single language client, which
 * is created in the constructor. The agent starts lazily under a lock. A registry of open text
 * buffers records, per buffer, whether the server has it open. Editor events (solution open and
 * close, document disposal, edits, content-type changes and renames) first update that registry
 * under a lock. They then notify the language client synchronously through
 * JoinableTaskFactory.Run. Completion requests go to the agent and, when semantic filtering was on
 * at package load, C# results are filtered by the semantic prediction analyzer. Sign-in goes
 * through a manager chosen by the device-flow setting, and documents registered before
 * initialization stay untracked until UpdateDocumentTrackingAsync recomputes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GitHub.Evvira.Auth;
using GitHub.Evvira.CSharpFilters;
using Microsoft.Internal.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    /// <summary>
    /// Exported through MEF under IEvviraClientManager; the importing constructor receives every
    /// dependency from the composition container.
    /// </summary>
    [Export(typeof(IEvviraClientManager))]
    internal class EvviraClientManager : IEvviraClientManager, IDisposable
    {
        /// <summary>
        /// Created once and never replaced; its Service stays null until initialization succeeds,
        /// which is why each wrapper below falls back to null or a completed task.
        /// </summary>
        internal readonly EvviraLanguageClient _languageClient;
        /// <summary>
        /// Incremented atomically by both completion methods, because completion requests can
        /// arrive on any thread; it counts calls even when the agent returns nothing.
        /// </summary>
        internal int _requests;
        /// <summary>
        /// Binary semaphore (initial count 1, maximum 1) that lets only one caller at a time run
        /// agent initialization in TryEnsureAgentAsync.
        /// </summary>
        private readonly SemaphoreSlim _initializationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Folder last reported to the agent as the workspace; null when none is known, and
        /// compared with a fresh value in UpdateDocumentTrackingAsync to detect a change.
        /// </summary>
        private string _workspaceFolder;
        /// <summary>
        /// Read once in ForcePackageLoadAsync; later changes to the setting are not seen because
        /// that method returns early after the first load.
        /// </summary>
        private bool _useSemanticPredictionAnalyzer;
        /// <summary>
        /// True only while SetSignInManagerAsync writes the sign-in settings, so OnSettingsChanged
        /// skips the notification raised by that write instead of signing out and rebuilding the
        /// manager a second time.
        /// </summary>
        private bool _inSettingSignInManager;
        /// <summary>
        /// Replaced when the device-flow choice changes; the previous instance is disposed before
        /// the new one is assigned.
        /// </summary>
        private SignInManager _signInManager;

        /// <summary>
        /// Per-buffer state: the document, its last known path (updated on rename so the old path
        /// can be reported closed), and whether the server currently has it open.
        /// </summary>
        internal class BufferRecord
        {
            public readonly ITextDocument Document;
            public string FilePath;
            public bool IsTracked;

            public BufferRecord(ITextDocument document, string filePath, bool isTracked)
            {
                Document = document;
                FilePath = filePath;
                IsTracked = isTracked;
            }
        }

        /// <summary>
        /// Keyed by text buffer, so a second registration for the same buffer is ignored; every
        /// read and write locks on the dictionary itself.
        /// </summary>
        internal readonly Dictionary<ITextBuffer, BufferRecord> _registeredDocuments = new Dictionary<ITextBuffer, BufferRecord>();

        [ImportingConstructor]
        public EvviraClientManager(
            IEvviraSettings settings,
            GlobalContext globalContext,
            LanguageMapper languageMapper,
            IEditorVersionProvider editorVersionProvider,
            Lazy<ILanguageClientBroker> languageClientBroker,
            ISemanticPredictionAnalyzer semanticPredictionAnalyzer,
            ISolutionEvents solutionEvents,
            ITextDocumentFactoryService textDocumentFactoryService,
            AgentProcessOperations agentProcessOperations,
            ISolutionFileProvider solutionFileProvider,
            [Import(typeof(SAsyncServiceProvider))] IAsyncServiceProvider serviceProvider,
            IGuardedOperations2 guardedOperations
        )
        {
            Settings = settings;
            GlobalContext = globalContext;
            LanguageMapper = languageMapper;
            EditorVersionProvider = editorVersionProvider;
            LanguageClientBroker = languageClientBroker;
            SemanticPredictionAnalyzer = semanticPredictionAnalyzer;
            SolutionEvents = solutionEvents;
            TextDocumentFactoryService = textDocumentFactoryService;
            AgentProcessOperations = agentProcessOperations;
            SolutionFileProvider = solutionFileProvider;
            ServiceProvider = serviceProvider;
            GuardedOperations = guardedOperations;

            // The client receives this manager, so it can reach the settings and services exposed
            // by the properties at the end of the class.
            _languageClient = new EvviraLanguageClient(this);

            // If the workspace folder, settings or registered documents change, propagate to the agent.
            solutionEvents.SolutionOpened += OnSolutionOpened;
            // The same four handlers are detached in Dispose.
            solutionEvents.SolutionClosing += OnSolutionClosing;
            settings.PropertyChanged += OnSettingsChanged;
            textDocumentFactoryService.TextDocumentDisposed += OnTextDocumentDisposed;
        }

        public void Dispose()
        {
            // The client is shut down first, then the sign-in manager is disposed and cleared,
            // then the handlers attached in the constructor are removed.
            _languageClient.Shutdown();
            _signInManager?.Dispose();
            _signInManager = null;
            SolutionEvents.SolutionOpened -= OnSolutionOpened;
            SolutionEvents.SolutionClosing -= OnSolutionClosing;
            Settings.PropertyChanged -= OnSettingsChanged;
            TextDocumentFactoryService.TextDocumentDisposed -= OnTextDocumentDisposed;
        }

        /// <summary>
        /// Starts the agent when the extension is enabled and the shell isn't shutting down,
        /// otherwise skips initialization; errors other than cancellation are logged, reported and
        /// rethrown.
        /// </summary>
        public async Task<bool> TryEnsureAgentAsync()
        {
            try
            {
                if (Settings.IsExtensionEnabled && !VsShellUtilities.ShutdownToken.IsCancellationRequested)
                {
                    // The package load happens before taking the lock; it guards itself with
                    // _isPackageLoaded and switches to the UI thread.
                    await ForcePackageLoadAsync();

                    // Ensure only one attempt at a time.
                    await _initializationLock.WaitAsync(VsShellUtilities.ShutdownToken);

                    try
                    {
                        // Second check inside the lock: a caller that waited while another
                        // initialized finds Service set and returns without starting the agent
                        // again.
                        if (_languageClient.Service != null)
                        {
                            return true; // Another thread already initialized.
                        }
                        await _languageClient.TryInitializeAsync();
                    }
                    finally
                    {
                        // Released in finally so a failed TryInitializeAsync doesn't leave later
                        // callers blocked; a cancelled wait throws before this try and never
                        // acquired the semaphore.
                        _initializationLock.Release();
                    }
                }

                // Return true if the language client exists, regardless of its initialization state.
                return _languageClient != null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only non-cancellation errors reach here, so a normal shutdown produces no error
                // report.
                GuardedOperations.LogException(this, ex);
                Diagnostics.Reporting.ReportError(nameof(EvviraClientManager), ex);
                throw;
            }
        }

        /// <summary>
        /// Set at the end of ForcePackageLoadAsync, so later calls return before switching threads.
        /// </summary>
        private bool _isPackageLoaded;

        private async Task ForcePackageLoadAsync()
        {
            if (_isPackageLoaded)
            {
                return;
            }

            // The shell service is requested on the UI thread, which this switch guarantees.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            // If the shell service isn't available as IVsShell7, the load is skipped but the
            // semantic setting is still read and the flag still set.
            if (await ServiceProvider.GetServiceAsync(typeof(SVsShell)) is IVsShell7 vsShell)
            {
                try
                {
                    // A load failure is only logged, so agent initialization continues without the
                    // package.
                    await vsShell.LoadPackageAsync(Constants.PackageGuid);
                }
                catch (Exception ex)
                {
                    GuardedOperations.LogException(this, ex);
                }
            }

            // Cached here and consulted by GetCompletionsAsync and GetCompletionsCyclingAsync.
            _useSemanticPredictionAnalyzer = await Settings.IsSemanticFilteringEnabledAsync();
            _isPackageLoaded = true;
        }

        /// <summary>
        /// Queries the agent's auth status and installs a sign-in manager; the stored device-flow
        /// setting decides unless auto-detect is on, in which case the reported status decides.
        /// </summary>
        public async Task OnLoadedAsync()
        {
            try
            {
                bool signInWithDeviceFlow = Settings.SignInWithDeviceFlow;

                var authStatus = await CheckStatusAsync();

                if (Settings.AutoDetectSignInFlow)
                {
                    Diagnostics.Reporting.ReportInfo($"{nameof(Settings.AutoDetectSignInFlow)}: {Settings.AutoDetectSignInFlow}");
                    Diagnostics.Reporting.ReportInfo($"{nameof(authStatus)}: {authStatus}");
                    // With auto-detect on and no status (for example, Service still null), it
                    // returns without a sign-in manager and leaves AutoDetectSignInFlow set, so a
                    // later call tries again.
                    if (authStatus == null)
                    {
                        Diagnostics.Reporting.ReportInfo($"Failed to get {nameof(authStatus)}");
                        return;
                    }

                    // The AuthStatus reports the sign in flow state at agent startup.
                    signInWithDeviceFlow = authStatus.Status == AuthStatus.OK;
                }

                // Signs out whenever the status is missing or not OK, so a partial state is
                // cleared before the manager's check; no sign-in dialog is shown, but the gold bar
                // may be.
                await SetSignInManagerAsync(
                    signInWithDeviceFlow: signInWithDeviceFlow,
                    signOut: authStatus == null || (authStatus.Status != AuthStatus.OK),
                    showSignInUI: false,
                    showGoldBar: true
                );
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                GuardedOperations.LogException(this, ex);
                Diagnostics.Reporting.ReportError(nameof(EvviraClientManager), ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the setting, swaps the manager if needed, then runs the sign-in check with the
        /// given UI options; auto-detect is switched off so this explicit choice persists.
        /// </summary>
        public async Task SetSignInManagerAsync(bool signInWithDeviceFlow, bool signOut, bool showSignInUI, bool showGoldBar)
        {
            try
            {
                // The flag brackets both setting writes so OnSettingsChanged ignores the
                // SignInWithDeviceFlow notification; finally clears it even if a setter throws.
                _inSettingSignInManager = true;
                Settings.SignInWithDeviceFlow = signInWithDeviceFlow;

                // No automatic flow check as we are explicitly setting the sign-in manager.
                Settings.AutoDetectSignInFlow = false;
            }
            finally
            {
                _inSettingSignInManager = false;
            }

            // Performs, after the flag is cleared, the sign-out and manager swap that the
            // suppressed handler would otherwise have done.
            await UpdateSignInManager(signInWithDeviceFlow, signOut);

            // Uses the manager just chosen; if none exists the check yields null.
            await CheckSignInAsync(showSignInUI, showGoldBar);
        }

        /// <summary>
        /// Signs out before any manager swap, storing the sign-out result in
        /// GlobalContext.AuthStatus; that status is null when the agent isn't running.
        /// </summary>
        private async Task UpdateSignInManager(bool signInWithDeviceFlow, bool signOut)
        {
            if (signOut)
            {
                GlobalContext.AuthStatus = (await SignOutAsync())?.Status;
            }
            // A new manager is created on the first call or when the flow type differs; the same
            // flow keeps the existing instance without disposing it.
            if (_signInManager == null || _signInManager.UseDeviceFlow != signInWithDeviceFlow)
            {
                _signInManager?.Dispose();
                _signInManager = signInWithDeviceFlow ? new DeviceFlowSignInManager(this) : new GithubSignInManager(this);
            }
        }

        /// <summary>
        /// Recomputes tracking for every registered buffer; documents registered while
        /// IsEnabledAndReady was false were stored untracked, and this opens them on the server.
        /// </summary>
        public Task OnInitializedAsync()
        {
            return UpdateDocumentTrackingAsync();
        }

        /// <summary>
        /// Register a document to be tracked by the language server.
        /// If the document was already registered, prior registration is assumed to be still valid.
        /// </summary>
        /// <param name="document">An editor document to track.</param>
        public void RegisterDocument(ITextDocument document)
        {
            // Computed before the lock; a buffer whose language is disabled is still registered,
            // just untracked, so a later setting change can start tracking it.
            bool isTracked = IsEnabledAndReady && Settings.IsEnabledForBuffer(document.TextBuffer);

            lock (_registeredDocuments)
            {
                // A duplicate returns before any handler is attached, so each registered buffer
                // carries exactly one set of subscriptions.
                if (_registeredDocuments.TryGetValue(document.TextBuffer, out _))
                {
                    return; // document already registered
                }
                _registeredDocuments.Add(document.TextBuffer, new BufferRecord(document, document.FilePath, isTracked));
            }

            // Attached outside the lock and removed again in OnTextDocumentDisposed.
            document.FileActionOccurred += OnFileActionOccurred;
            document.TextBuffer.ContentTypeChanged += OnContentTypeChanged;
            document.TextBuffer.ChangedHighPriority += OnTextBufferChanged;

            if (isTracked)
            {
                // Blocks until the server has been told the document opened, so change
                // notifications for it follow the open.
                ThreadHelper.JoinableTaskFactory.Run(async () => await _languageClient.OnOpenedAsync(document));
            }
        }

        /// <summary>
        /// Whether a document is registered and tracked by the language server.
        /// </summary>
        /// <param name="document">An editor document.</param>
        public bool IsTracked(ITextDocument document)
        {
            lock (_registeredDocuments)
            {
                // Unregistered documents count as untracked.
                return _registeredDocuments.TryGetValue(document.TextBuffer, out var record) && record.IsTracked;
            }
        }

        /// <summary>
        /// Notify the Evvira language server that a document is focused in any Visual Studio window.
        /// </summary>
        /// <param name="document">An editor document.</param>
        public void OnFocused(ITextDocument document)
        {
            // Started without awaiting; failures are handled by FileAndForgetForEvvira under this
            // method's name.
            if (IsEnabledAndReady && IsTracked(document))
            {
                // fire and forget
                ThreadHelper.JoinableTaskFactory.RunAsync(() =>_languageClient.OnFocusedAsync(document)).FileAndForgetForEvvira(nameof(OnFocused));
            }
        }

        /// <summary>
        /// Returns null when the agent isn't running; otherwise refreshes the shared auth status as
        /// a side effect.
        /// </summary>
        public async Task<SignInResult> CurrentSignInResultAsync()
        {
            var status = await (_languageClient.Service?.CheckStatusAsync(GenericParam.Empty) ?? Task.FromResult<AuthStatusResponse>(null));
            GlobalContext.AuthStatus = status?.Status;
            return status == null ? null : new SignInResult(status.Status);
        }

        public async Task<GetCompletionsResponse> GetCompletionsAsync(GetCompletionsRequest param, CancellationToken cancellation = default)
        {
            // Counted before the call, so requests are counted even when the agent isn't running
            // and the result is null.
            Interlocked.Increment(ref _requests);
            var response = await (_languageClient?.Service?.GetCompletionsAsync(param, cancellation) ?? Task.FromResult<GetCompletionsResponse>(null));
            // Filtering runs only on non-null responses and only if semantic filtering was on at
            // package load.
            if (_useSemanticPredictionAnalyzer && response != null)
            {
                response = await RunSemanticPredictionAnalyzer(param, response, cancellation);
            }
            return response;
        }

        /// <summary>
        /// Same flow as GetCompletionsAsync, but asks the agent for its cycling completions.
        /// </summary>
        public async Task<GetCompletionsResponse> GetCompletionsCyclingAsync(GetCompletionsRequest param, CancellationToken cancellation = default)
        {
            Interlocked.Increment(ref _requests);
            var response = await (_languageClient?.Service?.GetCompletionsCyclingAsync(param, cancellation) ?? Task.FromResult<GetCompletionsResponse>(null));
            if (_useSemanticPredictionAnalyzer && response != null)
            {
                response = await RunSemanticPredictionAnalyzer(param, response, cancellation);
            }
            return response;
        }

        /// <summary>
        /// Example: a solution file in a folder yields that folder; a path that is itself a
        /// directory is used as is; null when not ready, with no solution, or when the directory
        /// doesn't exist.
        /// </summary>
        private string GetWorkspaceFolder(string solutionFile = null)
        {
            // Must run on the UI thread because the solution file provider is queried here.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetWorkspaceFolder));

            if (IsEnabledAndReady)
            {
                // The provider is asked only when the caller passed no file.
                solutionFile ??= SolutionFileProvider.GetSolutionFile();
                if (!string.IsNullOrEmpty(solutionFile))
                {
                    var dir = Directory.Exists(solutionFile) ? solutionFile : Path.GetDirectoryName(solutionFile);
                    if (Directory.Exists(dir))
                    {
                        return dir;
                    }
                }
            }

            return null;
        }

        public Task<SignInResult> CheckSignInAsync(bool showSignInUI, bool showGoldBar)
        {
            // Null until a sign-in manager exists, which happens in SetSignInManagerAsync.
            return _signInManager?.CheckSignInAsync(showSignInUI, showGoldBar) ?? Task.FromResult<SignInResult>(null);
        }

        public Task<GetPanelCompletionsResponse> GetPanelCompletionsAsync(GetPanelCompletionsRequest param, CancellationToken cancellation = default)
        {
            // Null when the agent isn't available.
            return _languageClient?.Service?.GetPanelCompletionsAsync(param, cancellation) ?? Task.FromResult<GetPanelCompletionsResponse>(null);
        }

        /// <summary>
        /// Agent errors are reported but not rethrown, so the local file cleanup below always runs;
        /// returns the agent's status or null.
        /// </summary>
        public async Task<AuthStatusResponse> SignOutAsync()
        {
            AuthStatusResponse status = null;
            try
            {
                status = await (_languageClient?.Service?.SignOutAsync(GenericParam.Empty) ?? Task.FromResult<AuthStatusResponse>(null));
            }
            catch (Exception ex)
            {
                Diagnostics.Reporting.ReportError(nameof(SignOutAsync), ex);
            }

            // The SignOut API doesn't clean up all global state. Add explicit deletion here.
            try
            {
                // Removes hosts.json from a folder under the user's local app data; any IO error
                // is ignored, so sign-out never fails because of this step.
                string evviraHome = Environment.ExpandEnvironmentVariables(@"%localappdata%\github-evvira");
                var hostsJsonPath = Path.Combine(evviraHome, @"hosts.json");
                if (File.Exists(hostsJsonPath))
                {
                    File.Delete(hostsJsonPath);
                }
            }
            catch (Exception)
            {
                // ignore
            }
            return status;
        }

#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods.
        // IEvviraService wrappers
        public event EventHandler<ProgressNotification> StatusNotification
        {
            // Handlers are stored on the language client's event, not on this class.
            add => _languageClient.StatusNotification += value;
            remove => _languageClient.StatusNotification -= value;
        }

        public event EventHandler<LogNotification> LogMessage
        {
            add => _languageClient.LogMessage += value;
            remove => _languageClient.LogMessage -= value;
        }

        public event EventHandler<Solution> PanelSolution
        {
            add => _languageClient.PanelSolution += value;
            remove => _languageClient.PanelSolution -= value;
        }

        public event EventHandler<SolutionsDone> PanelSolutionsDone
        {
            add => _languageClient.PanelSolutionsDone += value;
            remove => _languageClient.PanelSolutionsDone -= value;
        }

        /// <summary>
        /// Each wrapper forwards to the service when present; with no agent, notifications complete
        /// immediately and queries yield null.
        /// </summary>
        public Task NotifyShownAsync(NotifyShownParam param) => _languageClient.Service?.NotifyShownAsync(param) ?? Task.CompletedTask;

        public Task NotifyAcceptedAsync(NotifyAcceptedParam param) => _languageClient.Service?.NotifyAcceptedAsync(param) ?? Task.CompletedTask;

        public Task NotifyRejectedAsync(NotifyRejectedParam param) => _languageClient.Service?.NotifyRejectedAsync(param) ?? Task.CompletedTask;

        public Task TelemetryAuthNotifyShownAsync(TelemetryAuthNotifyShownParam param) => _languageClient.Service?.TelemetryAuthNotifyShownAsync(param) ?? Task.CompletedTask;

        public Task TelemetryAuthNotifyDismissedAsync(GenericParam param) => _languageClient.Service?.TelemetryAuthNotifyDismissedAsync(param) ?? Task.CompletedTask;

        public Task TelemetryNewGitHubLoginAsync(TelemetryNewGitHubLoginParam param) => _languageClient.Service?.TelemetryNewGitHubLoginAsync(param) ?? Task.CompletedTask;

        public Task TelemetryGitHubLoginSuccessAsync(TelemetryGitHubLoginSuccessParam param) => _languageClient.Service?.TelemetryGitHubLoginSuccessAsync(param) ?? Task.CompletedTask;

        public Task<AuthStatusResponse> SignInWithGithubTokenAsync(GithubTokenParam param) => _languageClient.Service?.SignInWithGithubTokenAsync(param) ?? Task.FromResult<AuthStatusResponse>(null);

        public Task<AuthStatusResponse> CheckStatusAsync() => _languageClient.Service?.CheckStatusAsync(GenericParam.Empty) ?? Task.FromResult<AuthStatusResponse>(null);

        public Task<SignInResponse> SignInInitiateAsync() => _languageClient.Service?.SignInInitiateAsync(GenericParam.Empty) ?? Task.FromResult<SignInResponse>(null);

        public Task<AuthStatusResponse> SignInConfirmAsync() => _languageClient.Service?.SignInConfirmAsync(GenericParam.Empty) ?? Task.FromResult<AuthStatusResponse>(null);
#pragma warning restore VSTHRD200 // Use "Async" suffix for async methods.

        // Workspace events

        private void OnSolutionClosing(object sender, string solutionFile)
        {
            // The stored folder is cleared first, so a later tracking update treats the workspace
            // as empty.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSolutionClosing));

            string oldWorkspaceFolder = _workspaceFolder;
            _workspaceFolder = null;
            // Closing is reported only when the agent is ready and a folder had been reported.
            if (IsEnabledAndReady && !string.IsNullOrEmpty(oldWorkspaceFolder))
            {
                ThreadHelper.JoinableTaskFactory.Run(() => _languageClient.OnWorkspaceFolderClosedAsync(oldWorkspaceFolder));
            }
        }

        private void OnSolutionOpened(object sender, string solutionFile)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSolutionOpened));

            // Uses the path from the event instead of asking the provider; GetWorkspaceFolder
            // returns null when not ready, so nothing is sent before initialization.
            string newWorkspaceFolder = GetWorkspaceFolder(solutionFile);
            _workspaceFolder = newWorkspaceFolder;
            if (!string.IsNullOrEmpty(newWorkspaceFolder))
            {
                ThreadHelper.JoinableTaskFactory.Run(() => _languageClient.OnWorkspaceFolderOpenedAsync(newWorkspaceFolder));
            }
        }

        private void OnSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A device-flow change rebuilds the manager and always signs out first; unlike
            // SetSignInManagerAsync, no sign-in check follows.
            if (e.PropertyName == nameof(IEvviraSettings.SignInWithDeviceFlow))
            {
                if (_inSettingSignInManager)
                {
                    return;
                }

                // Runs synchronously on the thread that raised the notification.
                ThreadHelper.JoinableTaskFactory.Run(() => UpdateSignInManager(Settings.SignInWithDeviceFlow, true));
            }
            else if (e.PropertyName == nameof(IEvviraSettings.IsExtensionEnabled) ||
                     e.PropertyName == nameof(IEvviraSettings.IsEnabledForSolution) ||
                     e.PropertyName.StartsWith("IsEnabled."))
            {
                ThreadHelper.JoinableTaskFactory.Run(() => UpdateDocumentTrackingAsync());
            }
        }

        /// <summary>
        /// Decides the changes under the lock, then sends them outside it, because await cannot be
        /// used inside a lock statement.
        /// </summary>
        public async Task UpdateDocumentTrackingAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            // Both lists are sized to the registry count, so neither grows.
            var addedDocuments = new List<ITextDocument>(_registeredDocuments.Count);
            var closedDocuments = new List<ITextDocument>(_registeredDocuments.Count);
            lock (_registeredDocuments)
            {
                foreach (var (buffer, record) in _registeredDocuments)
                {
                    // Records are updated inside the lock, so handlers that run afterwards see the
                    // new state even before the server is notified.
                    bool isTracked = IsEnabledAndReady && Settings.IsEnabledForBuffer(buffer);
                    if (isTracked != record.IsTracked)
                    {
                        (isTracked ? addedDocuments : closedDocuments).Add(record.Document);
                        record.IsTracked = isTracked;
                    }
                }
            }

            string oldWorkspaceFolder = _workspaceFolder;
            string newWorkspaceFolder = GetWorkspaceFolder();
            // Plain string comparison; null to null counts as unchanged, so no folder event is
            // sent.
            bool workspaceChanged = (oldWorkspaceFolder != newWorkspaceFolder);
            _workspaceFolder = newWorkspaceFolder;

            // When not initialized, IsEnabledAndReady is false, so every record becomes untracked
            // and nothing is sent.
            if (_languageClient.IsInitialized)
            {
                if (workspaceChanged || closedDocuments.Count > 0 || addedDocuments.Count > 0)
                {
                    // Closes go before opens, and document notifications go before workspace
                    // folder changes.
                    foreach (var document in closedDocuments)
                    {
                        await _languageClient.OnClosedAsync(document);
                    }
                    foreach (var document in addedDocuments)
                    {
                        await _languageClient.OnOpenedAsync(document);
                    }
                    if (workspaceChanged)
                    {
                        if (!string.IsNullOrEmpty(oldWorkspaceFolder))
                        {
                            await _languageClient.OnWorkspaceFolderClosedAsync(oldWorkspaceFolder);
                        }
                        if (!string.IsNullOrEmpty(newWorkspaceFolder))
                        {
                            await _languageClient.OnWorkspaceFolderOpenedAsync(newWorkspaceFolder);
                        }
                    }
                }
            }
        }

        private void OnTextDocumentDisposed(object sender, TextDocumentEventArgs e)
        {
            bool registered = false;
            bool isTracked = false;
            lock (_registeredDocuments)
            {
                // The record is removed under the lock; the handlers are detached and the close is
                // sent after releasing it.
                if (_registeredDocuments.TryGetValue(e.TextDocument.TextBuffer, out var record))
                {
                    registered = true;
                    isTracked = record.IsTracked;
                    _registeredDocuments.Remove(e.TextDocument.TextBuffer);
                }
            }
            if (registered)
            {
                e.TextDocument.FileActionOccurred -= OnFileActionOccurred;
                e.TextDocument.TextBuffer.ContentTypeChanged -= OnContentTypeChanged;
                e.TextDocument.TextBuffer.ChangedHighPriority -= OnTextBufferChanged;
                // Close is sent only for buffers the server had open, and only while ready.
                if (IsEnabledAndReady && isTracked)
                {
                    ThreadHelper.JoinableTaskFactory.Run(() => _languageClient.OnClosedAsync(e.TextDocument));
                }
            }
        }

        private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // Readiness is checked before taking the lock because this handler fires on every
            // edit.
            if (IsEnabledAndReady)
            {
                BufferRecord record;
                lock (_registeredDocuments)
                {
                    // Unknown or untracked buffers are ignored; the record is kept so its document
                    // can be used after the lock is released.
                    if (!_registeredDocuments.TryGetValue(e.After.TextBuffer, out record) || !record.IsTracked)
                    {
                        return;
                    }
                }
                // Runs synchronously so edits reach the server in the order the buffer raised
                // them.
                ThreadHelper.JoinableTaskFactory.Run(() => _languageClient.OnTextBufferChangedAsync(record.Document, e));
            }
        }

        private void OnContentTypeChanged(object sender, ContentTypeChangedEventArgs e)
        {
            if (sender is ITextBuffer buffer)
            {
                ITextDocument document = null;
                bool previouslyTracked = false;
                // Evaluated for the buffer's new content type; the result is written into the
                // record even when not ready.
                bool shouldTrack = IsEnabledAndReady && Settings.IsEnabledForBuffer(buffer);
                lock (_registeredDocuments)
                {
                    if (_registeredDocuments.TryGetValue(buffer, out var record))
                    {
                        document = record.Document;
                        previouslyTracked = record.IsTracked;
                        record.IsTracked = shouldTrack;
                    }
                }

                // Example: a buffer moving from a disabled language to an enabled one goes from
                // false to true and is opened; the reverse closes it; unregistered buffers are
                // skipped.
                if (document != null && previouslyTracked != shouldTrack && IsEnabledAndReady)
                {
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await (shouldTrack ? _languageClient.OnOpenedAsync(document) : _languageClient.OnClosedAsync(document));
                    });
                }
            }
        }

        private void OnFileActionOccurred(object sender, TextDocumentFileActionEventArgs e)
        {
            // we only care when the file is truly renamed
            if ((e.FileActionType & FileActionTypes.DocumentRenamed) > 0)
            {
                if (sender is ITextDocument document)
                {
                    bool wasTracked = false;
                    string oldPath = null;
                    lock (_registeredDocuments)
                    {
                        if (_registeredDocuments.TryGetValue(document.TextBuffer, out var record))
                        {
                            wasTracked = record.IsTracked;
                            oldPath = record.FilePath;
                            // The path is updated even for untracked buffers, so a later close
                            // uses the current path.
                            record.FilePath = e.FilePath;
                        }
                    }

                    if (wasTracked && IsEnabledAndReady)
                    {
                        // A rename is sent as a close at the old path followed by an open at the
                        // new one.
                        ThreadHelper.JoinableTaskFactory.Run(
                            async () =>
                            {
                                await _languageClient.OnClosedAsync(document, oldPath);
                                await _languageClient.OnOpenedAsync(document, e.FilePath);
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only completions the analyzer marks valid; non-C# requests and requests with no
        /// position pass through unchanged.
        /// </summary>
        private async Task<GetCompletionsResponse> RunSemanticPredictionAnalyzer(GetCompletionsRequest request,
            GetCompletionsResponse response, CancellationToken cancellationToken)
        {
            if (response != null &&
                request.Document.LanguageId == Constants.LangId.CSharp &&
                request.Position.HasValue)
            {
                var position = request.Position.Value;
                SemanticModelResult semanticModelResult;
                // The analysis and the filtering are both timed under this label.
                using (Diagnostics.Reporting.ReportDuration("RunSemanticPredictionAnalyzer"))
                {
                    semanticModelResult = await SemanticPredictionAnalyzer.AnalyzeAsync(position, response.Completions,
                        cancellationToken);
                    if (!semanticModelResult.IsValid)
                    {
                        Diagnostics.Reporting.ReportVerboseStatus(() => "Semantic prediction analysis is not valid. Error='" +
                                                              semanticModelResult.Error + "'");
                        // An invalid analysis drops every completion instead of returning the
                        // unfiltered list.
                        return new GetCompletionsResponse(Array.Empty<Completion>());
                    }

                    var resultList = new List<Completion>();
                    foreach (var result in semanticModelResult.AnalysisResults)
                    {
                        if (result.IsValid)
                        {
                            resultList.Add(result.Completion);
                        }
                        else
                        {
                            Diagnostics.Reporting.ReportVerboseStatus(
                                () => "Completion is not valid. Error='" + result.Error + "'");
                        }
                    }

                    // Example: three completions with the second invalid give a response with the
                    // first and third, in the order the analyzer returned them.
                    response = new GetCompletionsResponse(resultList.ToArray());
                }
            }

            return response;
        }

        /// <summary>
        /// Requires both an initialized client and the extension-enabled setting; most handlers
        /// check it before contacting the server.
        /// </summary>
        internal bool IsEnabledAndReady => _languageClient.IsInitialized && Settings.IsExtensionEnabled;

        public IEvviraSettings Settings { get; }

        public GlobalContext GlobalContext { get; }

        public LanguageMapper LanguageMapper { get; }

        public IEditorVersionProvider EditorVersionProvider { get; }

        public Lazy<ILanguageClientBroker> LanguageClientBroker { get; }

        public ISemanticPredictionAnalyzer SemanticPredictionAnalyzer { get; }

        public ISolutionEvents SolutionEvents { get; }

        public ITextDocumentFactoryService TextDocumentFactoryService { get; }

        /// <summary>
        /// The only dependency with an internal setter, so code in this assembly can replace it
        /// after construction.
        /// </summary>
        public AgentProcessOperations AgentProcessOperations { get; internal set; }

        public ISolutionFileProvider SolutionFileProvider { get; }

        public IAsyncServiceProvider ServiceProvider { get; }

        public IGuardedOperations2 GuardedOperations { get; }
    }
}
