/*
 * Routes Visual Studio menu commands from a single command set to handlers, as one shared
 * MEF-exported instance. Execute and QueryStatus compare the command GUID and ID, then call a
 * matching action or status method. The status methods set Enabled, Checked, Visible and sometimes
 * Text. The settings toggles flip global, per-solution and per-language flags on the client
 * manager's Settings. The inline suggestion and tool window commands are sent through the editor
 * command handler service for the active text view. Every entry point asserts that it runs on the
 * UI thread, and commands with any other GUID or ID are ignored.
 */
using System;
using static GitHub.Evvira.Diagnostics;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using System.IO;

namespace GitHub.Evvira
{
    /// <summary>
    /// VS commands 
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class EvviraCommandsViewModel
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IEvviraClientManager _clientManager;
        private readonly ISolutionFileProvider _solutionFileProvider;
        private readonly IActiveViewProvider _activeViewProvider;
        private readonly IEvviraToolWindowProvider _toolWindowProvider;
        /// <summary>
        /// Lazy defers creating the factory until CanExecuteEditorCommand first reads Value, which
        /// happens only when an editor command is probed or executed.
        /// </summary>
        private readonly Lazy<IEditorCommandHandlerServiceFactory> _commandHandlerServiceFactory;

        /// <summary>
        /// MEF calls this constructor with the imported parts; the service provider is imported
        /// under the SVsServiceProvider contract rather than by its own type.
        /// </summary>
        [ImportingConstructor]
        public EvviraCommandsViewModel(
            [Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider,
            IEvviraClientManager clientManager,
            IEvviraToolWindowProvider toolWindowProvider,
            Lazy<IEditorCommandHandlerServiceFactory> commandHandlerServiceFactory,
            ISolutionFileProvider solutionFileProvider,
            IActiveViewProvider activeViewProvider)
        {
            _serviceProvider = serviceProvider;
            _clientManager = clientManager;
            _toolWindowProvider = toolWindowProvider;
            _commandHandlerServiceFactory = commandHandlerServiceFactory;
            _solutionFileProvider = solutionFileProvider;
            _activeViewProvider = activeViewProvider;
        }

        /// <summary>
        /// A GUID outside the command set, or an ID that matches none of the five branches, falls
        /// through and does nothing.
        /// </summary>
        public void Execute(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

            if (command.CommandID.Guid == Constants.Commands.CommandSet)
            {
                if (command.CommandID.ID == Constants.Commands.ToggleEvviraCommand.ID)
                {
                    ToggleEvvira();
                }
                else if (command.CommandID.ID == Constants.Commands.ToggleSolutionCommand.ID)
                {
                    ToggleSolution();
                }
                else if (command.CommandID.ID == Constants.Commands.ToggleLanguageCommand.ID)
                {
                    ToggleLanguage();
                }
                else if (command.CommandID.ID == Constants.Commands.TriggerInlineSuggestionCommand.ID)
                {
                    TriggerInlineSuggestion();
                }
                else if (command.CommandID.ID == Constants.Commands.OpenEvvira.ID)
                {
                    OpenEvvira();
                }
            }
        }

        /// <summary>
        /// Mirrors the dispatch in Execute; for an unmatched command the OleMenuCommand's Enabled,
        /// Visible and Checked values are left as they were.
        /// </summary>
        public void QueryStatus(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QueryStatus));

            if (command.CommandID.Guid == Constants.Commands.CommandSet)
            {
                if (command.CommandID.ID == Constants.Commands.ToggleEvviraCommand.ID)
                {
                    ToggleEvvira_QueryStatus(command);
                }
                else if (command.CommandID.ID == Constants.Commands.ToggleSolutionCommand.ID)
                {
                    ToggleSolution_QueryStatus(command);
                }
                else if (command.CommandID.ID == Constants.Commands.ToggleLanguageCommand.ID)
                {
                    ToggleLanguage_QueryStatus(command);
                }
                else if (command.CommandID.ID == Constants.Commands.TriggerInlineSuggestionCommand.ID)
                {
                    TriggerInlineSuggestion_QueryStatus(command);
                }
                else if (command.CommandID.ID == Constants.Commands.OpenEvvira.ID)
                {
                    OpenEvvira_QueryStatus(command);
                }
            }
        }

        private void ToggleEvvira()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleEvvira));
            // Flips the global flag, then reads it back, so the status message and the check below
            // both see the new value.
            _clientManager.Settings.IsGloballyEnabled = !_clientManager.Settings.IsGloballyEnabled;
            Reporting.ReportStatus(() => $"GitHub Evvira is globally {(_clientManager.Settings.IsGloballyEnabled ? "enabled" : "disabled")}");
            // Only enabling triggers agent start-up; disabling just changes the flag. Because the
            // task is not awaited, the command returns before the agent is ready.
            if (_clientManager.Settings.IsGloballyEnabled)
            {
                // Fire agent initialization in the background
                ThreadHelper.JoinableTaskFactory.RunAsync(() => _clientManager.TryEnsureAgentAsync()).FileAndForgetForEvvira(nameof(ToggleEvvira));
            }
        }

        private void ToggleEvvira_QueryStatus(OleMenuCommand command)
        {
            // Enabled follows the instance flag while Checked follows the global flag, so the item
            // can show as checked while greyed out.
            command.Enabled = _clientManager.Settings.IsInstanceEnabled;
            command.Checked = _clientManager.Settings.IsGloballyEnabled;
            command.Visible = true;
        }

        private void ToggleSolution()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleSolution));
            // With no solution open, nothing is toggled, which matches QueryStatus hiding the
            // command in that case.
            string solutionFileName = _solutionFileProvider.GetSolutionFile();
            if (solutionFileName != null)
            {
                // ToggleForSolution returns the new state, and that state is what the message
                // reports.
                var enabled = _clientManager.Settings.ToggleForSolution();
                Reporting.ReportStatus(() => $"GitHub Evvira is {(enabled ? "enabled" : "disabled")} for {Path.GetFileName(solutionFileName)}");
            }
        }

        private void ToggleSolution_QueryStatus(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleSolution_QueryStatus));
            string solutionFileName = _solutionFileProvider.GetSolutionFile();
            if (solutionFileName != null)
            {
                // Only the file name is shown; for a solution at some folder\App.sln the text
                // becomes "Enable For App.sln".
                command.Text = $"Enable For {(Path.GetFileName(solutionFileName))}";
                command.Checked = _clientManager.Settings.IsEnabledForSolution();
                command.Enabled = _clientManager.Settings.IsInstanceEnabled;
                command.Visible = true;
            }
            else
            {
                // Without a solution the item is both disabled and hidden.
                command.Enabled = command.Visible = false;
            }
        }

        private void ToggleLanguage()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleLanguage));
            var contentType = _activeViewProvider.GetActiveContentType();
            if (contentType != null)
            {
                // The key is the lower-cased display name, for example "Python" becomes "python";
                // ToggleLanguage_QueryStatus lower-cases the same way, so both methods read and
                // write the same entry.
                var enabled = _clientManager.Settings.ToggleForLanguage(contentType.DisplayName.ToLowerInvariant());
                Reporting.ReportStatus(() => $"GitHub Evvira is {(enabled ? "enabled" : "disabled")} for {contentType.DisplayName}");
            }
        }

        private void ToggleLanguage_QueryStatus(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleLanguage_QueryStatus));
            var contentType = _activeViewProvider.GetActiveContentType();
            if (contentType != null)
            {
                var lowerCaseName  = contentType.DisplayName.ToLowerInvariant();

                // The menu text keeps the original casing, while the settings lookup uses the
                // lower-cased name.
                command.Text = $"Enable For {contentType.DisplayName}";
                command.Checked = _clientManager.Settings.IsEnabledForLanguage(lowerCaseName);
                command.Enabled = _clientManager.Settings.IsInstanceEnabled;
                command.Visible = true;
            }
            else
            {
                command.Enabled = command.Visible = false;
            }
        }

        private void TriggerInlineSuggestion()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TriggerInlineSuggestion));

            var view = _activeViewProvider.GetActiveTextView();
            if (view != null)
            {
                // The active view is focused first when neither it nor its children have focus, so
                // the view holds focus before the editor command runs on it.
                if (!view.HasAggregateFocus)
                {
                    view.VisualElement.Focus();
                }
                // ExecuteEditorCommand fetches the active view again and builds the arguments
                // through this factory, using false as the third argument.
                ExecuteEditorCommand((textView, textBuffer) => new TriggerInlineSuggestionCommandArgs(textView, textBuffer, false));
            }
        }

        private void TriggerInlineSuggestion_QueryStatus(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TriggerInlineSuggestion_QueryStatus));
            // Visibility and enablement are decided separately: the item shows whenever AuthStatus
            // is OK, but it is enabled only once the LSP is initialized and a handler reports the
            // command as available. The discard drops the handler service returned by the probe.
            command.Enabled = _clientManager.GlobalContext.IsLspInitialized && CanExecuteEditorCommand((view, textBuffer) => new TriggerInlineSuggestionCommandArgs(view, textBuffer, false), out _);
            command.Visible = _clientManager.GlobalContext.AuthStatus == AuthStatus.OK;
        }

        private void OpenEvvira()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenEvvira));

            var view = _activeViewProvider.GetActiveTextView();
            if (view != null)
            {
                // JoinableTaskFactory.Run waits synchronously on the UI thread for the async
                // window lookup, so the window is known before the next step.
                var toolWindow = ThreadHelper.JoinableTaskFactory.Run(() => _toolWindowProvider.GetWindowAsync());

                if (toolWindow != null)
                {
                    // A fresh GUID string is made on each invocation and passed both to the window
                    // and to the command arguments, which ties the shown panel to this suggestion
                    // request.
                    var panelId = Guid.NewGuid().ToString();
                    toolWindow.Show(view, panelId);
                    ExecuteEditorCommand((textView, textBuffer) => new TriggerInlineSuggestionCommandArgs(textView, textBuffer, false, panelId));
                }
            }
        }

        private void OpenEvvira_QueryStatus(OleMenuCommand command)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenEvvira_QueryStatus));
            // Uses the same gating as TriggerInlineSuggestion_QueryStatus, except that the
            // availability probe builds its arguments with true as the third argument.
            command.Enabled = _clientManager.GlobalContext.IsLspInitialized && CanExecuteEditorCommand((view, textBuffer) => new TriggerInlineSuggestionCommandArgs(view, textBuffer, true), out _);
            command.Visible = _clientManager.GlobalContext.AuthStatus == AuthStatus.OK;
        }

        /// <summary>
        /// Runs the probe first, which also yields the handler service for the active view, then
        /// executes with an empty fallback, so nothing else happens when no handler takes the
        /// command.
        /// </summary>
        private void ExecuteEditorCommand<T>(Func<ITextView, ITextBuffer, T> commandArgsFactory)
            where T : EditorCommandArgs
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteEditorCommand));
            if (CanExecuteEditorCommand(commandArgsFactory, out var commandHandlerService) &&
                commandHandlerService != null)
            {
                commandHandlerService.Execute(commandArgsFactory, () => { });
            }
        }

        private bool CanExecuteEditorCommand<T>(Func<ITextView, ITextBuffer, T> commandArgsFactory, out IEditorCommandHandlerService commandHandlerService)
            where T : EditorCommandArgs
        {
            // The out value is cleared first, so every early return leaves it null;
            // ExecuteEditorCommand relies on that through its null check.
            commandHandlerService = null;
            // The extension-enabled check comes before the UI thread assertion, so a disabled
            // extension returns false from any thread.
            if (!_clientManager.Settings.IsExtensionEnabled)
            {
                return false;
            }

            ThreadHelper.ThrowIfNotOnUIThread(nameof(CanExecuteEditorCommand));
            var view = _activeViewProvider.GetActiveTextView();
            if (view != null)
            {
                commandHandlerService = _commandHandlerServiceFactory.Value.GetService(view);
                // When no handler answers, the fallback supplies CommandState.Unspecified, and its
                // IsAvailable becomes the result.
                var state = commandHandlerService.GetCommandState(commandArgsFactory, () => CommandState.Unspecified);
                return state.IsAvailable;
            }
            return false;
        }
    }
}
