/*
 * Registers the extension as a Visual Studio package that loads in the background once a solution
 * exists. On initialization it pulls the client manager, commands view model and notification
 * manager from the component model. It then wires menu commands: sign-in, device-flow sign-in and
 * sign-out act on the client manager and show or hide themselves from its settings and auth state,
 * while the toggle, trigger and open commands share one pair of handlers that defer to the
 * commands view model. Diagnostics are set up before anything else, and the settings checks run
 * afterward without holding up initialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using Task = System.Threading.Tasks.Task;

namespace GitHub.Evvira
{
    [Guid(Constants.PackageGuidString)]
    [InstalledProductRegistration("#100", "#110", ThisAssembly.Project.Version + " (" + ThisAssembly.Project.RepositoryBranch + "@" + ThisAssembly.Project.RepositorySha + ")")]
    [PackageRegistration(RegisterUsing = RegistrationMethod.CodeBase, UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideOptionPage(typeof(EvviraOptionPage), "GitHub", "Evvira", 140, 150, false)]
    [ProvideToolWindow(typeof(EvviraToolWindow), Transient = true, Orientation = ToolWindowOrientation.Right, Style = VsDockStyle.Tabbed, Window = "DocumentWell", DockedWidth = 800)]
    [ProvideBindingPath]
    [ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string, PackageAutoLoadFlags.BackgroundLoad)]
    public class EvviraPackage : AsyncPackage, IOleCommandTarget
    {
        /// <summary>
        /// Set during InitializeAsync; the query-status handlers reach it through null-conditional
        /// access, so they tolerate being called before it is assigned.
        /// </summary>
        private IEvviraClientManager _clientManager;
        private IComponentModel _components;
        /// <summary>
        /// May be null if the component model has no such export; the shared execute and query
        /// handlers then do nothing.
        /// </summary>
        private EvviraCommandsViewModel _commandsViewModel;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            // Everything after this runs on the UI thread, which the DTE lookup and the menu
            // command registration in this method rely on.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            _components = (IComponentModel)await GetServiceAsync(typeof(SComponentModel));
            // Fetched before the try block so the catch block can log through it.
            var guardedOperations = _components.GetService<IGuardedOperations2>();

            try
            {
                // Runs first so the logging and experimental-instance flags are in place before
                // any later status or error is reported.
                await InitializeDiagnosticsAsync();

                _clientManager = _components.GetService<IEvviraClientManager>();
                if (_clientManager == null)
                {
                    throw new NullReferenceException("Could not get IEvviraClientManager");
                }

                _commandsViewModel = _components.GetService<EvviraCommandsViewModel>();

                // Nothing imports the notification manager; asking for it once creates it, and it
                // then shows the agent's errors for the rest of the session.
                _components.GetService<EvviraNotificationManager>();

                // If the service is not an OleMenuCommandService, no commands are registered and
                // initialization still continues.
                object menuService = await GetServiceAsync(typeof(IMenuCommandService));
                if (menuService is OleMenuCommandService commandService)
                {
                    // Each sign-in and sign-out command pairs its execute handler with a
                    // query-status handler that sets visibility and enablement whenever the shell
                    // queries the command.
                    commandService.AddCommand(new OleMenuCommand(SignIn, null, SignIn_QueryStatus, Constants.Commands.SignInCommand));
                    commandService.AddCommand(new OleMenuCommand(SignInWithDeviceFlow, null, SignInWithDeviceFlow_QueryStatus, Constants.Commands.SignInWithDeviceFlowCommand));
                    commandService.AddCommand(new OleMenuCommand(SignOut, null, SignOut_QueryStatus, Constants.Commands.SignOutCommand));
                    // Learn More and Settings have no query-status handler, so they keep the
                    // default enabled and visible state.
                    commandService.AddCommand(new OleMenuCommand(LearnMore, Constants.Commands.LearnMoreCommand));
                    // These five commands share one handler pair; the command object passed as
                    // sender lets the view model tell them apart.
                    commandService.AddCommand(new OleMenuCommand(OnExecuteCommand, null, OnQueryStatusCommand, Constants.Commands.ToggleEvviraCommand));
                    commandService.AddCommand(new OleMenuCommand(OnExecuteCommand, null, OnQueryStatusCommand, Constants.Commands.ToggleSolutionCommand));
                    commandService.AddCommand(new OleMenuCommand(OnExecuteCommand, null, OnQueryStatusCommand, Constants.Commands.ToggleLanguageCommand));
                    commandService.AddCommand(new OleMenuCommand(OnExecuteCommand, null, OnQueryStatusCommand, Constants.Commands.TriggerInlineSuggestionCommand));
                    commandService.AddCommand(new OleMenuCommand(OnExecuteCommand, null, OnQueryStatusCommand, Constants.Commands.OpenEvvira));
                    commandService.AddCommand(new OleMenuCommand(OpenSettings, Constants.Commands.SettingsCommand));
                }

                LogStartup();

                // GlobalInvoke, used by the info bar action, is defined on MenuCommandService, so
                // the same service is matched again under that base type.
                if (menuService is MenuCommandService mcs)
                {
                    // Started without awaiting, so InitializeAsync can finish before the settings
                    // checks do.
                    JoinableTaskFactory.RunAsync(() => ValidateUserSettingsAsync(_clientManager.Settings, mcs, guardedOperations, cancellationToken))
                        .FileAndForgetForEvvira(nameof(InitializeAsync), null);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation passes through the filter unlogged; any other failure is logged to
                // the shell and reported, then rethrown so the initialization task faults.
                guardedOperations.LogException(this, ex);
                Diagnostics.Reporting.ReportError(nameof(EvviraPackage), ex, true);
                throw;
            }
        }

        /// <summary>
        /// Builds one status line naming the agent version: with no version it falls back to the
        /// release tag and run, otherwise it appends the release tag when Substring(1) differs from
        /// it. For example, version "v1.2" with tag "1.2" is reported as "v1.2" alone.
        /// </summary>
        private static void LogStartup()
        {
            string agentVersion = ThisAssembly.Project.AgentVersion;
            // The agent version has no leading "v", so Substring(1) never equals the release tag
            // and the reported text becomes "1.156.0 (1.156.0)".
            if (string.IsNullOrEmpty(agentVersion))
            {
                agentVersion = ThisAssembly.Project.AgentReleaseTag + " (" + ThisAssembly.Project.AgentRun + ")";
            }
            else if (agentVersion.Substring(1) != ThisAssembly.Project.AgentReleaseTag)
            {
                agentVersion += " (" + ThisAssembly.Project.AgentReleaseTag + ")";
            }

            Diagnostics.Reporting.ReportStatus(() => "GitHub Evvira Agent " + agentVersion, false, false);
        }

        /// <summary>
        /// Turns on activity-log forwarding when devenv was started with /log, flags the
        /// experimental instance from /rootSuffix Exp, and in either case tries to report where the
        /// activity log file lives.
        /// </summary>
        private async Task InitializeDiagnosticsAsync()
        {
            IVsActivityLog activityLog = null;
            var dte = await GetServiceAsync(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
            string devenvArgs = dte?.CommandLineArguments;

            // With no DTE or no arguments, the lifted comparison null >= 0 is false, so logging
            // stays off.
            bool logEnabled = devenvArgs?.IndexOf("/log", StringComparison.OrdinalIgnoreCase) >= 0;
            if (logEnabled)
            {
                activityLog = await GetServiceAsync(typeof(SVsActivityLog)) as IVsActivityLog;
                // Asking for /log when no activity-log service is available also leaves logging
                // off.
                logEnabled = activityLog != null;
            }

            if (logEnabled)
            {
                Diagnostics.Reporting.RunningWithLogFlag = true;
                // AllListeners hands every current and later DiagnosticListener to the observer,
                // which is built with the activity log.
                DiagnosticListener.AllListeners.Subscribe(new EvviraDiagnosticObserver(activityLog));
            }

            // Matched as a case-insensitive substring of the whole command line.
            if (devenvArgs?.IndexOf("/rootSuffix Exp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Diagnostics.Reporting.IsDevEnvExperimentalInstance = true;
            }

            if (Diagnostics.Reporting.RunningWithLogFlag || Diagnostics.Reporting.IsDevEnvExperimentalInstance)
            {
                // Without DTE, the path of the current process's main module is used instead.
                string devenvPath = dte?.FullName ?? Process.GetCurrentProcess().MainModule.FileName;
                // For example, devenv.exe becomes devenv.isolation.ini in the same folder.
                string isolationPath = Path.ChangeExtension(devenvPath, "isolation.ini");
                if (File.Exists(isolationPath))
                {
                    string[] lines = File.ReadAllLines(isolationPath);
                    string installationLine = lines.FirstOrDefault(line => line.StartsWith("InstallationID=", StringComparison.OrdinalIgnoreCase));
                    string versionLine = lines.FirstOrDefault(line => line.StartsWith("SemanticVersion=", StringComparison.OrdinalIgnoreCase));
                    // Both keys are needed to form the per-instance folder name; if either is
                    // missing, no path is reported.
                    if (installationLine != null && versionLine != null)
                    {
                        int versionStart = "SemanticVersion=".Length;
                        // For SemanticVersion=17.9.2 this takes the text between '=' and the first
                        // '.', giving "17"; with InstallationID=ab12cd34 the name becomes
                        // "17.0_ab12cd34", plus "Exp" for the experimental instance.
                        string majorVersion = versionLine.Substring(versionStart, versionLine.IndexOf('.') - versionStart).Trim();
                        string instanceName = majorVersion + ".0_" + installationLine.Substring("InstallationID=".Length).Trim();
                        if (Diagnostics.Reporting.IsDevEnvExperimentalInstance)
                        {
                            instanceName += "Exp";
                        }

                        // Resolves under the roaming application data folder as
                        // Microsoft\VisualStudio\<instance>\ActivityLog.xml; the Uri form prints
                        // it as a file URI.
                        string activityLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "VisualStudio", instanceName, "ActivityLog.xml");
                        Diagnostics.Reporting.ReportStatus(() => "Activity Log: " + new Uri(activityLogPath).ToString(), false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Checks two IntelliCode settings that limit suggestions: the first shows an info bar
        /// whose Modify button opens Tools &gt; Options on the IntelliCode page, and the second
        /// only writes a warning status.
        /// </summary>
        private async Task ValidateUserSettingsAsync(IEvviraSettings settings, MenuCommandService menuCommandService, IGuardedOperations2 guardedOperations, CancellationToken cancellationToken)
        {
            try
            {
                if (await settings.IsLineCompletionsDisabledAsync())
                {
                    // The await above may resume on a background thread, so it returns to the UI
                    // thread before the info bar is shown.
                    await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                    string message = "Evvira may not display suggestions. Enable whole line completions in IntelliCode settings for complete suggestions.";
                    Diagnostics.Reporting.ReportStatus(() => message, false, false);
                    Diagnostics.Reporting.ShowInfoBar(
                        message,
                        message,
                        KnownMonikers.StatusError,
                        IVsOutputWrapper.InfoBarType.Default,
                        null,
                        new[]
                        {
                            new KeyValuePair<string, Action>("Modify", () =>
                            {
                                // Invokes the standard Tools.Options command with the page GUID as
                                // its argument, so the dialog opens on that page.
                                var toolsOptions = new CommandID(VSConstants.GUID_VSStandardCommandSet97, (int)VSConstants.VSStd97CmdID.ToolsOptions);
                                menuCommandService.GlobalInvoke(toolsOptions, Constants.IntelliCodeSettingsPageGuidString);
                            })
                        });
                }

                if (settings.IsCompletionOnNewLineDisabled())
                {
                    Diagnostics.Reporting.ReportStatus(() => "WARNING: Evvira may display fewer suggestions. Enable \"Show completions on new lines\" in IntelliCode advanced settings for more suggestions.", false, false);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here, then rethrown into the task started from
                // InitializeAsync.
                guardedOperations.LogException(this, ex);
                Diagnostics.Reporting.ReportError(nameof(EvviraPackage), ex, true);
                throw;
            }
        }

        private void CreateEvviraService(bool signInWithDeviceFlow, bool showGoldBar)
        {
            // The agent is ensured before the sign-in manager is set, because the second call
            // starts only after the first completes; the caller does not wait for either.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await _clientManager.TryEnsureAgentAsync();
                await _clientManager.SetSignInManagerAsync(signInWithDeviceFlow, true, true, showGoldBar);
            }).FileAndForgetForEvvira(nameof(CreateEvviraService), null);
        }

        private void SignIn(object sender, EventArgs e)
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => "Creating evvira service inside SignIn", false, false);
            CreateEvviraService(false, true);
            // Telemetry runs in its own task, with no ordering against the sign-in task started
            // just above.
            var param = new TelemetryNewGitHubLoginParam(AuthSource.menu.ToString(), AuthType.editorAuth.ToString());
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await _clientManager.TelemetryNewGitHubLoginAsync(param);
            }).FileAndForget(nameof(SignIn));
        }

        private void SignIn_QueryStatus(object sender, EventArgs e)
        {
            if (sender is OleMenuCommand command)
            {
                // Hidden and disabled by default, and shown only when the device-flow setting is
                // off and the user is not signed in.
                command.Enabled = false;
                command.Visible = false;
                // If the manager is null, null == false is false, so the command stays hidden.
                if (_clientManager?.Settings.SignInWithDeviceFlow == false
                    && _clientManager?.GlobalContext.AuthStatus != AuthStatus.OK)
                {
                    // The command can be visible before the language server is ready, but it
                    // becomes clickable only once it is.
                    command.Enabled = _clientManager?.GlobalContext.IsLspInitialized ?? false;
                    command.Visible = true;
                }
            }
        }

        private void SignInWithDeviceFlow(object sender, EventArgs e)
        {
            Diagnostics.Reporting.ReportVerboseStatus(() => "Creating evvira service inside SignInWithDeviceFlow", false, false);
            CreateEvviraService(true, true);
            var param = new TelemetryNewGitHubLoginParam(AuthSource.menu.ToString(), AuthType.deviceFlow.ToString());
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await _clientManager.TelemetryNewGitHubLoginAsync(param);
            }).FileAndForget(nameof(SignInWithDeviceFlow));
        }

        private void SignInWithDeviceFlow_QueryStatus(object sender, EventArgs e)
        {
            if (sender is OleMenuCommand command)
            {
                // Same pattern as SignIn_QueryStatus, but the device-flow setting must be on
                // instead of off.
                command.Enabled = false;
                command.Visible = false;
                if (_clientManager?.Settings.SignInWithDeviceFlow == true
                    && _clientManager?.GlobalContext.AuthStatus != AuthStatus.OK)
                {
                    command.Enabled = _clientManager?.GlobalContext.IsLspInitialized ?? false;
                    command.Visible = true;
                }
            }
        }

        private void SignOut(object sender, EventArgs e)
        {
            if (_clientManager != null)
            {
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    // The context is read before the await; the response's status, or null when
                    // there is no response, is written back to it.
                    GlobalContext context = _clientManager.GlobalContext;
                    AuthStatusResponse response = await _clientManager.SignOutAsync();
                    context.AuthStatus = response?.Status;
                }).FileAndForgetForEvvira(nameof(SignOut), null);
            }
        }

        private void SignOut_QueryStatus(object sender, EventArgs e)
        {
            if (sender is OleMenuCommand command)
            {
                // Starts hidden and disabled; once shown, enablement again waits for the language
                // server.
                command.Enabled = false;
                command.Visible = false;
                if (_clientManager?.Settings.SignInWithDeviceFlow == true
                    && _clientManager?.GlobalContext.AuthStatus == AuthStatus.OK)
                {
                    command.Enabled = _clientManager?.GlobalContext.IsLspInitialized ?? false;
                    command.Visible = true;
                }
            }
        }

        private void LearnMore(object sender, EventArgs e)
        {
            // Started through the shell so the system's default browser opens the page.
            Process.Start(new ProcessStartInfo("https://evvira.example/") { UseShellExecute = true });
        }

        private void OpenSettings(object sender, EventArgs e)
        {
            ShowOptionPage(typeof(EvviraOptionPage));
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            // The cast relies on this handler being registered only on OleMenuCommand instances.
            _commandsViewModel?.Execute((OleMenuCommand)sender);
        }

        private void OnQueryStatusCommand(object sender, EventArgs e)
        {
            _commandsViewModel?.QueryStatus((OleMenuCommand)sender);
        }
    }
}
