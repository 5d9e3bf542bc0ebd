/*
 * Holds the extension's settings: user preferences kept in the Visual Studio settings store under
 * keys prefixed "GitHub.Evvira.", an in-memory per-instance switch, and a per-solution on/off flag
 * saved in the solution's user options. The constructor starts an asynchronous initialization that
 * fetches the settings manager and solution services and subscribes to solution events. Every
 * property getter and setter blocks on that initialization through EnsureInitialized before
 * touching the store. Values are read lazily into nullable fields and cached, and setters write
 * through to the store and raise PropertyChanged. IsEnabledForBuffer combines the instance,
 * global, feature, language and solution switches into one answer.
 */
#pragma warning disable VSSDK006 // Check services exist
#pragma warning disable VSSDK005 // Avoid legacy thread switching APIs

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static GitHub.Evvira.Diagnostics;
using Microsoft;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using Task = System.Threading.Tasks.Task;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace GitHub.Evvira
{
    /// <summary>
    /// Shared creation policy gives one instance per MEF container, so the caches and the solution
    /// event subscription are shared by every importer.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IEvviraSettings))]
    internal class EvviraSettings : IEvviraSettings, INotifyPropertyChanged, IVsPersistSolutionOpts, IVsSolutionEvents, IDisposable
    {
        /// <summary>
        /// Names the solution user options entry; SaveUserOptions, LoadUserOptions,
        /// WriteUserOptions, ReadUserOptions, ToggleForSolution and ResetSolutionEnabled must all
        /// use this same key or the flag is not read back.
        /// </summary>
        private const string EvviraEnabledUserOptionKey = "EvviraEnabled";
        /// <summary>
        /// Prefix for every store key, e.g. "GitHub.Evvira.IsGloballyEnabled".
        /// </summary>
        private const string CollectionName = "GitHub.Evvira.";

        // Settings for inline suggestions in VS 2022
        private const string IntelliCodeCollectionName = "Microsoft.VisualStudio.IntelliCode.";
        /// <summary>
        /// Tracks every task started through _jtf so Dispose can wait for all of them to finish.
        /// </summary>
        private readonly JoinableTaskCollection _joinableTaskCollection;
        private readonly JoinableTaskFactory _jtf;
        /// <summary>
        /// Set inside _initializationTask, together with _vsSolutionPersistence; both are null
        /// until that task has completed.
        /// </summary>
        private ISettingsManager _settingsManager;
        private IVsSolutionPersistence _vsSolutionPersistence;
        private readonly IEvviraFeatureFlagsProvider _featureFlagsProvider;
        private readonly IFeatureServiceFactory _featureServiceFactory;
        private readonly ITextDocumentFactoryService _textDocumentFactoryService;
        /// <summary>
        /// Caches per-language results keyed "IsEnabled.&lt;language&gt;"; once a language is
        /// cached its value is not re-read from the store.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _langEnabledMap = new ConcurrentDictionary<string, bool>();
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// In these nullable fields, null means the setting has not been read yet; GetValue fills
        /// the field on first access and keeps it.
        /// </summary>
        private bool? _isGloballyEnabled;
        private bool? _useCompletionSignatures;
        private bool? _acceptNonTrustedCertificatesAutomatically;
        private FormatOption? _formatSuggestion;
        private bool? _signInWithDeviceFlow;
        /// <summary>
        /// Null means no stored flag has been read for the current solution, and it is treated as
        /// enabled.
        /// </summary>
        private bool? _isSolutionEnabled;
        private DateTimeOffset? _lastPressedShortcutDate;
        /// <summary>
        /// Per-process switch that is never persisted; DisableCurrentInstanceAsync turns it off and
        /// nothing here turns it back on.
        /// </summary>
        private bool _isInstanceEnabled = true;
        private JoinableTask _initializationTask;
        private bool? _autoDetectSignInFlow;
        private IVsSolution _solution;
        /// <summary>
        /// Cookie returned by AdviseSolutionEvents, needed by Dispose to unsubscribe.
        /// </summary>
        private uint _solutionEventsCookie;

        [ImportingConstructor]
        public EvviraSettings(
            [Import(typeof(SAsyncServiceProvider))] Microsoft.VisualStudio.Shell.IAsyncServiceProvider serviceProvider,
            IEvviraFeatureFlagsProvider featureFlagsProvider,
            IFeatureServiceFactory featureServiceFactory,
            ITextDocumentFactoryService textDocumentFactoryService,
            JoinableTaskContext jtc)
        {
            _joinableTaskCollection = jtc.CreateCollection();
            _jtf = jtc.CreateFactory(_joinableTaskCollection);
            _featureFlagsProvider = featureFlagsProvider;
            _featureServiceFactory = featureServiceFactory;
            _textDocumentFactoryService = textDocumentFactoryService;
            // Fetching the persistence and settings services starts on a background thread so the
            // constructor does not wait for them.
            _initializationTask = _jtf.RunAsync(async () =>
            {
                await TaskScheduler.Default;
                _vsSolutionPersistence = await serviceProvider.GetServiceAsync<SVsSolutionPersistence, IVsSolutionPersistence>();
                _settingsManager = await serviceProvider.GetServiceAsync<SVsSettingsPersistenceManager, ISettingsManager>();
                // The solution service subscription and ResetSolutionEnabled require the UI
                // thread; ResetSolutionEnabled loads the solution flag right away instead of
                // waiting for the next open event.
                await _jtf.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                _solution = await serviceProvider.GetServiceAsync<SVsSolution, IVsSolution>();
                _solution.AdviseSolutionEvents(this, out _solutionEventsCookie);
                ResetSolutionEnabled();
            });

            // Fire and forget the initial settings import to go off of the critical path
            _jtf.RunAsync(async () =>
            {
                // Awaiting _initializationTask first ensures _settingsManager has been fetched;
                // any failure, including a null manager, is swallowed by the empty catch.
                try
                {
                    await TaskScheduler.Default;
                    await _initializationTask;
                    // These IntelliCode values are written machine-local each time this object is
                    // created, overwriting whatever the store held.
                    await _settingsManager.SetValueAsync(IntelliCodeCollectionName + "DiscoveredInlineTipStyle", value: 1282, isMachineLocal: true);
                    await _settingsManager.SetValueAsync(IntelliCodeCollectionName + "InlineCompletionLazyDelay", value: 50000, isMachineLocal: true);
                    await _settingsManager.SetValueAsync(IntelliCodeCollectionName + "InlineCompletionGroupingDelay", value: 5000, isMachineLocal: true);
                }
                catch
                {
                }
            }).FileAndForgetForEvvira("EvviraSettings");
        }

        /// <summary>
        /// Ensures that the settings have been read from the local store. This method is
        /// called as part of the property getters and doesn't ordinarily need to be called
        /// by anyone else, but it can be called to ensure settings have been read in advance
        /// if there is a risk of blocking the main thread by doing so.
        /// </summary>
        internal void EnsureInitialized()
        {
            // Blocks the caller until initialization completes; running it through _jtf lets the
            // task's main-thread step proceed while the main thread waits, instead of deadlocking.
            // After the first completion it returns at once.
            _jtf.Run(async () => await _initializationTask);
        }

        public void Dispose()
        {
            try
            {
                // Waits for both constructor tasks and any other work in the collection.
                // Cancellation from the shutdown token is tolerated, and Handle rethrows a new
                // AggregateException if any inner exception is not a cancellation.
                ThreadHelper.JoinableTaskFactory.Run(_joinableTaskCollection.JoinTillEmptyAsync);
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException a)
            {
                a.Handle(inner => inner is OperationCanceledException);
            }

            // The solution would otherwise keep this disposed object as a listener.
            _solution?.UnadviseSolutionEvents(_solutionEventsCookie);
        }

        public bool IsExtensionEnabled
        {
            // True only when this instance has not been disabled and the global setting is on; its
            // change notifications come from the IsGloballyEnabled setter and
            // DisableCurrentInstanceAsync.
            get { return _isInstanceEnabled && IsGloballyEnabled; }
        }

        public bool IsInstanceEnabled
        {
            get { return _isInstanceEnabled; }
        }

        public bool IsGloballyEnabled
        {
            // Stored under "GitHub.Evvira.IsGloballyEnabled" and defaults to true when the key is
            // missing.
            get { return GetValue(ref _isGloballyEnabled, nameof(IsGloballyEnabled), defaultValue: true).Value; }
            set
            {
                SetValue(ref _isGloballyEnabled, value, nameof(IsGloballyEnabled), out var changed);
                // IsExtensionEnabled changes only while the instance is still enabled; otherwise
                // it stays false either way.
                if (_isInstanceEnabled && changed)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExtensionEnabled)));
                }
            }
        }

        public bool UseCompletionSignatures
        {
            get { return GetValue(ref _useCompletionSignatures, nameof(UseCompletionSignatures), defaultValue: false).Value; }
            // Stored under "GitHub.Evvira.UseCompletionSignatures" and defaults to false.
            set { SetValue(ref _useCompletionSignatures, value, nameof(UseCompletionSignatures), out _); }
        }

        public bool AcceptNonTrustedCertificatesAutomatically
        {
            // The store key is built from the field name,
            // "GitHub.Evvira._acceptNonTrustedCertificatesAutomatically". Renaming the field
            // changes the key and drops saved values.
            get { return GetValue(ref _acceptNonTrustedCertificatesAutomatically, nameof(_acceptNonTrustedCertificatesAutomatically), defaultValue: false).Value; }
            set { SetValue(ref _acceptNonTrustedCertificatesAutomatically, value, nameof(_acceptNonTrustedCertificatesAutomatically)); }
        }

        public bool SignInWithDeviceFlow
        {
            // The key is the field name, so SetValue raises PropertyChanged as
            // "_signInWithDeviceFlow" and the setter below raises it again under the property
            // name.
            get { return GetValue(ref _signInWithDeviceFlow, nameof(_signInWithDeviceFlow), defaultValue: false).Value; }
            set
            {
                SetValue(ref _signInWithDeviceFlow, value, nameof(_signInWithDeviceFlow), out var changed);
                if (changed)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SignInWithDeviceFlow)));
                }
            }
        }

        public bool AutoDetectSignInFlow
        {
            // Defaults to true; like SignInWithDeviceFlow, a change is announced under both the
            // field name and the property name.
            get { return GetValue(ref _autoDetectSignInFlow, nameof(_autoDetectSignInFlow), defaultValue: true).Value; }
            set
            {
                SetValue(ref _autoDetectSignInFlow, value, nameof(_autoDetectSignInFlow), out var changed);
                if (changed)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoDetectSignInFlow)));
                }
            }
        }

        public async Task<bool> IsSemanticFilteringEnabledAsync()
        {
            // Read from the feature flags provider on each call; it is neither cached nor kept in
            // the settings store.
            var value = await _featureFlagsProvider.GetValueAsync();
            return value.HasFlag(EvviraFeatures.SemanticFiltering);
        }

        public FormatOption FormatSuggestion
        {
            // The nullable field lets GetValue tell an unread value from a real enum value; the
            // default is Selection.
            get { return GetValue(ref _formatSuggestion, nameof(FormatSuggestion), defaultValue: FormatOption.Selection).Value; }
            set { SetValue(ref _formatSuggestion, value, nameof(FormatSuggestion)); }
        }

        public DateTimeOffset? LastPressedShortcutDate
        {
            // With a null default and no stored value the field stays null, so each get goes back
            // to the store until a date has been set.
            get { return GetValue(ref _lastPressedShortcutDate, nameof(LastPressedShortcutDate), defaultValue: null); }
            set { SetValue(ref _lastPressedShortcutDate, value, nameof(LastPressedShortcutDate)); }
        }

        public async Task<bool> IsLineCompletionsDisabledAsync()
        {
            // Awaiting initialization ensures _settingsManager has been fetched; if fetching
            // failed it is still null and the answer is false.
            await _initializationTask;

            if (_settingsManager == null)
            {
                return false;
            }

            // A missing key falls back to the enabled constant, so only an explicitly stored
            // disabled value returns true.
            var wholeLineCompletions = _settingsManager.GetValueOrDefault(IntelliCodeCollectionName + "WholeLineCompletions", Constants.IntellicodeLineCompletionsEnabled);
            return wholeLineCompletions == Constants.IntellicodeLineCompletionsDisabled;
        }

        public bool IsCompletionOnNewLineDisabled()
        {
            // No wait for initialization here, so until the store has been fetched the answer is
            // false.
            if (_settingsManager == null)
            {
                return false;
            }

            var wholeLineCompletionsQueuePredictionAfterReturn = _settingsManager.GetValueOrDefault(IntelliCodeCollectionName + "WholeLineCompletionQueuePredictionAfterReturn", Constants.IntellicodeLineCompletionsEnabled);
            return wholeLineCompletionsQueuePredictionAfterReturn == Constants.IntellicodeLineCompletionsDisabled;
        }

        public bool IsCompatibleTextView(ITextView view)
        {
            // Must support one of our supported file types
            var viewInfo = new ViewInfo(view, _textDocumentFactoryService);
            // ViewInfo decides from the view and its document whether the file type is supported.
            if (!viewInfo.IsEvviraCompatible)
            {
                return false;
            }

            // Must be an editable WPF view
            if (!(view is IWpfTextView))
            {
                return false;
            }

            return true;
        }

        public bool IsEnabledForTextView(ITextView view)
        {
            // Uses the document buffer of the view's data model, so the language check sees that
            // buffer's content type.
            return IsEnabledForBuffer(view.TextDataModel.DocumentBuffer);
        }

        /// <summary>
        /// All four checks must pass; the first one that fails returns false.
        /// </summary>
        public bool IsEnabledForBuffer(ITextBuffer buffer)
        {
            // Must have the extension enabled and not be disabled
            if (!IsExtensionEnabled)
            {
                return false;
            }

            if (!_featureServiceFactory.GlobalFeatureService.IsEnabled(Constants.FeatureName))
            {
                return false;
            }

            // The content type's display name is lowercased, so for example "CSharp" is looked up
            // as "IsEnabled.csharp".
            if (!IsEnabledForLanguage(buffer.ContentType.DisplayName.ToLowerInvariant()))
            {
                return false;
            }

            if (!IsEnabledForSolution())
            {
                return false;
            }

            return true;
        }

        public bool IsEnabledForLanguage(string languageId)
        {
            // The factory runs only on the first request for a language; a fresh null local forces
            // GetValue to read the store, defaulting to true when the key is missing.
            return _langEnabledMap.GetOrAdd($"IsEnabled.{languageId}", (key) =>
            {
                bool? languageEnabled = null;
                return GetValue<bool?>(ref languageEnabled, key, defaultValue: true) ?? true;
            });
        }

        public bool ToggleForLanguage(string languageId)
        {
            // The cache is updated before the store so IsEnabledForLanguage reflects the new value
            // at once. When the store is available SetValue also flips result, so for example an
            // enabled language stores false under "GitHub.Evvira.IsEnabled.<language>" and false
            // is returned.
            var result = IsEnabledForLanguage(languageId);
            _langEnabledMap[$"IsEnabled.{languageId}"] = !result;
            SetValue(ref result, !result, $"IsEnabled.{languageId}");
            return result;
        }

        public bool IsEnabledForSolution()
        {
            // Null, meaning nothing was read for the solution or no solution is open, counts as
            // enabled.
            return _isSolutionEnabled ?? true;
        }

        public bool ToggleForSolution()
        {
            // Requires the UI thread because the solution persistence service is called.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleForSolution));
            _isSolutionEnabled = !IsEnabledForSolution();
            // Asking the persistence service to save under the key leads to WriteUserOptions
            // writing the new flag.
            _vsSolutionPersistence?.SavePackageUserOpts(this, EvviraEnabledUserOptionKey);

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabledForSolution)));

            return _isSolutionEnabled ?? true;
        }

        public bool ShouldShow(string id)
        {
            // A null or empty id is always shown and never stored.
            if (string.IsNullOrEmpty(id))
            {
                return true;
            }

            // The id becomes "Show." plus its hash, giving the store key
            // "GitHub.Evvira.Show.<hash>".
            id = FormatShowMessageId(id);

            bool? shouldShow = null;
            return GetValue(ref shouldShow, id, defaultValue: true)
                ?? true;
        }

        public void DontShowAgain(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                id = FormatShowMessageId(id);
                // Starting the local at true makes SetValue see a change, so false is written to
                // the store.
                bool? shouldShow = true;
                SetValue(ref shouldShow, value: false, id);
            }
        }

        public async Task DisableCurrentInstanceAsync()
        {
            // Only the first call changes anything; IsExtensionEnabled is announced only when the
            // global setting is on, since otherwise it was already false.
            await _initializationTask;

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            if (_isInstanceEnabled)
            {
                _isInstanceEnabled = false;

                if (IsGloballyEnabled)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExtensionEnabled)));
                }
            }
        }

        private T GetValue<T>(ref T field, string settingName, T defaultValue)
        {
            // Blocks until initialization has finished so _settingsManager is available.
            EnsureInitialized();

            // Only a null field triggers a store read; callers pass nullable types so null means
            // unread, and once set the cached value is returned.
            if (field == null)
            {
                T settingValue = default(T);
                // If the store is unavailable, the null-conditional call yields null, which is not
                // Success, so the default is used and cached.
                if (_settingsManager?.TryGetValue(
                    CollectionName + settingName,
                    out settingValue) == GetValueResult.Success)
                {
                    Reporting.ReportVerboseStatus(() => $"{settingName}: {settingValue}");
                    field = settingValue;
                }
                else
                {
                    Reporting.ReportVerboseStatus(() => $"{settingName} GetValue Failed, using default value {defaultValue}");
                    field = defaultValue;
                }
            }

            return field;
        }

        private void SetValue<T>(ref T field, T value, string settingName)
        {
            SetValue(ref field, value, settingName, out _);
        }

        private void SetValue<T>(ref T field, T value, string settingName, out bool changed)
        {
            EnsureInitialized();

            // Writes only when the value differs from the cached field and the store exists;
            // otherwise nothing changes and changed is false. A field never read is null, so the
            // first set always counts as a change.
            if (!object.Equals(field, value) && _settingsManager != null)
            {
                // The write runs synchronously through _jtf.Run, so the store is updated before
                // the field and before listeners are told.
                _jtf.Run(async () => await _settingsManager.SetValueAsync(
                    CollectionName + settingName,
                    value,
                    isMachineLocal: true));
                Reporting.ReportVerboseStatus(() => $"{settingName} SetValue to {value}");
                field = value;
                // The event name is the key suffix: a field name for some properties, and
                // "IsEnabled.<language>" or "Show.<hash>" for others.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(settingName));
                changed = true;
            }
            else
            {
                changed = false;
            }
        }

        /// <summary>
        /// Asking the persistence service to save under the key leads to WriteUserOptions being
        /// called with a stream for it.
        /// </summary>
        int IVsPersistSolutionOpts.SaveUserOptions(IVsSolutionPersistence pPersistence)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IVsPersistSolutionOpts.SaveUserOptions));
            pPersistence.SavePackageUserOpts(this, EvviraEnabledUserOptionKey);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Asking the persistence service to load under the key leads to ReadUserOptions being
        /// called if the solution holds data for it.
        /// </summary>
        int IVsPersistSolutionOpts.LoadUserOptions(IVsSolutionPersistence pPersistence, uint grfLoadOpts)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IVsPersistSolutionOpts.LoadUserOptions));
            pPersistence.LoadPackageUserOpts(this, EvviraEnabledUserOptionKey);
            return VSConstants.S_OK;
        }

        int IVsPersistSolutionOpts.WriteUserOptions(Microsoft.VisualStudio.OLE.Interop.IStream pOptionsStream, string pszKey)
        {
            using (var stream = new Microsoft.Internal.VisualStudio.Shell.DataStreamFromComStream(pOptionsStream))
            using (var writer = new VersionedBinaryWriter(stream, Encoding.Unicode, leaveOpen: true))
            {
                // Writer and reader formats must match: a single Boolean for this key, with other
                // keys ignored.
                if (pszKey == EvviraEnabledUserOptionKey)
                {
                    // An unset flag is written as true, matching IsEnabledForSolution's default.
                    writer.Write(_isSolutionEnabled ?? true);
                }
            }
            return VSConstants.S_OK;
        }

        int IVsPersistSolutionOpts.ReadUserOptions(Microsoft.VisualStudio.OLE.Interop.IStream pOptionsStream, string pszKey)
        {
            using (var stream = new Microsoft.Internal.VisualStudio.Shell.DataStreamFromComStream(pOptionsStream))
            using (var reader = new VersionedBinaryReader(stream, Encoding.Unicode, leaveOpen: true))
            {
                if (pszKey == EvviraEnabledUserOptionKey)
                {
                    // Reads the single Boolean that WriteUserOptions wrote.
                    _isSolutionEnabled = reader.ReadBoolean();
                }
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Project events need no action; only solution open and close reset the flag.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IVsSolutionEvents.OnAfterOpenSolution));

            // Reloads the flag from the newly opened solution's stored options.
            return ResetSolutionEnabled();
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IVsSolutionEvents.OnAfterCloseSolution));

            // Clears the flag without loading, so with no solution open it reads as enabled.
            return ResetSolutionEnabled(false);
        }

        private int ResetSolutionEnabled(bool loadSetting = true)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResetSolutionEnabled));

            // Clearing first means a solution with no stored options ends up enabled rather than
            // keeping the previous solution's value.
            _isSolutionEnabled = null;
            if (loadSetting)
            {
                // Causes ReadUserOptions to run if the solution has stored options under the key.
                _vsSolutionPersistence?.LoadPackageUserOpts(this, EvviraEnabledUserOptionKey);
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Hashing gives every message id a fixed-length key suffix no matter what characters the
        /// id holds.
        /// </summary>
        private static string FormatShowMessageId(string value) => $"Show.{HashValue(value)}";

        private static string HashValue(string value)
        {
            using (var sha = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, and BitConverter.ToString renders them as uppercase hex
                // pairs joined by hyphens, 95 characters in all.
                value = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }

            return value;
        }
    }
}
