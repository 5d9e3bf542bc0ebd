/*
 * Listens for agent status changes on the shared global context. When the feature is globally
 * enabled and the new status is an error, it shows an info bar with the status message and a More
 * Info action that opens the output window. The export is shared and subscribes in its
 * constructor, so notifications start as soon as the part is composed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Imaging;

namespace GitHub.Evvira
{
    [Export(typeof(EvviraNotificationManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class EvviraNotificationManager
    {
        private readonly IEvviraSettings _evviraSettings;
        private readonly GlobalContext _globalContext;

        [ImportingConstructor]
        public EvviraNotificationManager(IEvviraSettings evviraSettings, GlobalContext globalContext)
        {
            _evviraSettings = evviraSettings;
            _globalContext = globalContext;
            _globalContext.AgentStatusChanged += OnAgentStatusChanged;
        }

        private void OnAgentStatusChanged(object sender, AgentStatus newAgentStatus)
        {
            // A null status or a disabled setting ends the handler with nothing shown.
            if (!_evviraSettings.IsGloballyEnabled || newAgentStatus == null)
            {
                return;
            }

            // Show error notification
            if (newAgentStatus.Status == ProgressStatus.Error)
            {
                var t = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    // The info bar is UI, so the task moves to the main thread first; the shutdown
                    // token cancels that switch while the shell is closing.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    var actions = new[]
                    {
                        new KeyValuePair<string, Action>("More Info", () => {
                            Diagnostics.Reporting.ShowOutputWindow();
                        })
                    };
                    Diagnostics.Reporting.ShowInfoBar(
                        newAgentStatus.Message,
                        newAgentStatus.Message,
                        KnownMonikers.StatusError,
                        IVsOutputWrapper.InfoBarType.None,
                        null,
                        actions);
                });

                // The handler does not await the task; it hands it to FileAndForgetForEvvira under
                // the given event name.
                t.FileAndForgetForEvvira("ShowStatusNotificationError", null);
            }
        }
    }
}
