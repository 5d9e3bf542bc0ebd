/*
 * Keeps a per-view editor margin in step with user settings and a shared global context by
 * deriving three mutually exclusive state flags and a summary string. The constructor builds the
 * control and binds it to this object. It applies the host's button style when one is found,
 * computes the initial state, and then subscribes to one settings event and four global-context
 * events. Each of those events funnels into UpdateMarginStatus on the UI thread, which sets the
 * disabled flag, then the error flag, then the active flag, and finally signals StatusSummary.
 * Dispose removes the same five subscriptions.
 */
namespace GitHub.Evvira
{
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using ThisAssembly = global::ThisAssembly;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;

    /// <summary>
    /// Editor margin whose toggle button binds to this object to show whether Evvira is active,
    /// disabled or in an error state for one text view, with a tooltip-style summary of why.
    /// </summary>
    internal class EvviraMargin : IWpfTextViewMargin, INotifyPropertyChanged
    {
        private readonly ITextView _view;
        private readonly IEvviraSettings _settings;
        private readonly GlobalContext _globalContext;
        private readonly EvviraControl _control;

        /// <summary>
        /// Backing fields for the three bound flags; UpdateMarginStatus in the constructor replaces
        /// these initial values before any binding reads them.
        /// </summary>
        private bool _evviraActive = false;
        private bool _evviraDisabled = false;
        private bool _evviraStatusError = false;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        /// <remarks>
        /// This is needed for databinding in EvviraControl.xaml.
        /// </remarks>
        public event PropertyChangedEventHandler PropertyChanged;

        public EvviraMargin(ITextView view, IServiceProvider serviceProvider, IEvviraSettings settings, GlobalContext globalContext)
        {
            _view = view;
            _settings = settings;
            _globalContext = globalContext;

            _control = new EvviraControl(serviceProvider);
            _control.DataContext = this;

            // Only an IWpfTextView exposes VisualElement, so a non-WPF view or a missing resource
            // yields null and the control keeps its own default style.
            var buttonStyle = (view as IWpfTextView)?.VisualElement.TryFindResource("FileHealthIndicatorButtonStyle") as System.Windows.Style;
            if (buttonStyle != null)
            {
                _control.toggleButton.Style = buttonStyle;
            }

            // Runs before the subscriptions so the margin is correct even if no event ever fires;
            // its setters throw off the UI thread, so the constructor must run there.
            UpdateMarginStatus();

            _settings.PropertyChanged += OnSettingsChanged;

            _globalContext.HasInitializationStartedChanged += OnHasInitializationStartedChanged;
            _globalContext.IsLspInitializedChanged += OnIsLspInitializedChanged;
            _globalContext.AgentStatusChanged += OnAgentStatusChanged;
            _globalContext.AuthStatusChanged += OnAuthStatusChanged;
        }

        private void OnHasInitializationStartedChanged(object sender, bool value) => OnGlobalContextChanged();
        private void OnIsLspInitializedChanged(object sender, bool value) => OnGlobalContextChanged();
        private void OnAgentStatusChanged(object sender, AgentStatus value) => OnGlobalContextChanged();
        private void OnAuthStatusChanged(object sender, AuthStatus? value) => OnGlobalContextChanged();

        public System.Windows.FrameworkElement VisualElement => _control;

        /// <summary>
        /// DesiredSize stays zero until the control has been measured by WPF layout.
        /// </summary>
        public double MarginSize => _control.DesiredSize.Width;

        public bool Enabled => true;

        /// <summary>
        /// Returns this margin only for that exact name; any other name gets null.
        /// </summary>
        public ITextViewMargin GetTextViewMargin(string marginName) => marginName == "EvviraMarginProvider" ? this : null;

        /// <summary>
        /// Checks run in priority order and the first match wins, so an agent Error message hides a
        /// not-signed-in state. Any exception falls back to the default title rather than reaching
        /// the binding.
        /// </summary>
        public string StatusSummary
        {
            get
            {
                try
                {
                    var agentStatus = _globalContext.AgentStatus;
                    // Only Error or Inactive agent statuses surface their message; any other
                    // status falls through to the later checks.
                    if (agentStatus != null && (agentStatus.Status == ProgressStatus.Error || agentStatus.Status == ProgressStatus.Inactive))
                    {
                        return agentStatus.Message;
                    }

                    if (_globalContext.AuthStatus is AuthStatus.NotSignedIn)
                    {
                        return "Not signed in to Github";
                    }
                    else if (!_settings.IsGloballyEnabled)
                    {
                        return "GitHub Evvira is globally disabled";
                    }
                    else if (!_settings.IsEnabledForLanguage(_view.TextSnapshot.ContentType.DisplayName.ToLowerInvariant()))
                    {
                        return $"GitHub Evvira is disabled for {_view.TextSnapshot.ContentType.DisplayName}";
                    }
                    else if (!_globalContext.HasInitializationStarted && !_globalContext.IsLspInitialized)
                    {
                        return $"GitHub Evvira has not been started";
                    }
                    else if (!_settings.IsEnabledForSolution())
                    {
                        return $"GitHub Evvira is disabled for this solution";
                    }
                    else
                    {
                        return ThisAssembly.Strings.DefaultTitle;
                    }
                }
                catch
                {
                    return ThisAssembly.Strings.DefaultTitle;
                }
            }
        }

        /// <summary>
        /// Each flag setter raises PropertyChanged only on a real change and throws if called off
        /// the UI thread.
        /// </summary>
        public bool IsEvviraActive
        {
            get => _evviraActive;
            set
            {
                ThreadHelper.ThrowIfNotOnUIThread("IsEvviraActive");

                if (_evviraActive != value)
                {
                    _evviraActive = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEvviraActive)));
                }
            }
        }

        public bool IsEvviraDisabled
        {
            get => _evviraDisabled;
            set
            {
                ThreadHelper.ThrowIfNotOnUIThread("IsEvviraDisabled");

                if (_evviraDisabled != value)
                {
                    _evviraDisabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEvviraDisabled)));
                }
            }
        }

        public bool IsEvviraWithStatusError
        {
            get => _evviraStatusError;
            set
            {
                ThreadHelper.ThrowIfNotOnUIThread("IsEvviraWithStatusError");

                if (_evviraStatusError != value)
                {
                    _evviraStatusError = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEvviraWithStatusError)));
                }
            }
        }

        private void UpdateMarginStatus()
        {
            // Not being signed in disables the margin only once the LSP is initialized; before
            // that point it does not disable it on its own.
            IsEvviraDisabled = !_settings.IsGloballyEnabled || !_settings.IsEnabledForTextView(_view) ||
                !_globalContext.HasInitializationStarted ||
                (_globalContext.IsLspInitialized && _globalContext.AuthStatus is AuthStatus.NotSignedIn) ||
                _globalContext.AgentStatus?.Status == ProgressStatus.Inactive;

            // Must run after IsEvviraDisabled is set, because the error state is suppressed
            // whenever the margin is disabled.
            IsEvviraWithStatusError = (!_settings.IsInstanceEnabled || (_globalContext.IsLspInitialized
                && (_globalContext.AuthStatus is null || _globalContext.AuthStatus is not AuthStatus.OK)))
                && !IsEvviraDisabled;

            // Because error excludes disabled and active excludes both, at most one flag is true.
            // Example: enabled everywhere, instance enabled, started, LSP not yet initialized: all
            // three flags are false.
            IsEvviraActive = _globalContext.IsLspInitialized && !IsEvviraDisabled && !IsEvviraWithStatusError;
            // StatusSummary has no setter, so its change is raised here on every update to make
            // the binding re-read it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusSummary)));
        }

        private async Task UpdateMarginStatusAsync()
        {
            // Switches to the main thread because the flag setters require it; the shutdown token
            // cancels the switch when the shell is closing.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            UpdateMarginStatus();
        }

        /// <summary>
        /// JoinableTaskFactory.Run blocks the thread raising the event until the update has
        /// finished on the main thread.
        /// </summary>
        private void OnGlobalContextChanged() => ThreadHelper.JoinableTaskFactory.Run(() => UpdateMarginStatusAsync());

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e) => ThreadHelper.JoinableTaskFactory.Run(() => UpdateMarginStatusAsync());

        /// <summary>
        /// Unsubscribes all five handlers so the shared settings and global context stop updating
        /// this margin.
        /// </summary>
        public void Dispose()
        {
            _settings.PropertyChanged -= OnSettingsChanged;
            _globalContext.HasInitializationStartedChanged -= OnHasInitializationStartedChanged;
            _globalContext.IsLspInitializedChanged -= OnIsLspInitializedChanged;
            _globalContext.AgentStatusChanged -= OnAgentStatusChanged;
            _globalContext.AuthStatusChanged -= OnAuthStatusChanged;
        }
    }
}
