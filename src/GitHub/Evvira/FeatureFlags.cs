/*
 * Decides whether a named feature is on by checking local overrides first and then asking the
 * IDE's feature-flag service. The local check looks for a file named after the feature in a
 * Features folder under the IDE's local app-data directory, then for an environment variable set
 * to true. Each name's answer is cached after its first evaluation, and both services are resolved
 * lazily.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.IAsyncServiceProvider;
using SAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.SAsyncServiceProvider;

namespace GitHub.Evvira
{
    /// <summary>
    /// Gets the status of features.
    /// </summary>
    [Export(typeof(IFeatureFlags))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class FeatureFlags : IFeatureFlags
    {
        private const int AppDataDirPropertyId = (int)__VSSPROPID4.VSSPROPID_LocalAppDataDir;

        /// <summary>
        /// Holds each name's first answer for as long as this shared part lives, so later changes
        /// to override files or environment variables go unseen for names already asked.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> features = new ConcurrentDictionary<string, bool>();
        private readonly AsyncLazy<object?> vsFeatureFlags;
        private readonly AsyncLazy<string?> localFeaturesPath;

        [ImportingConstructor]
        public FeatureFlags(
            [Import(typeof(SAsyncServiceProvider))] IAsyncServiceProvider serviceProvider,
            JoinableTaskContext jtc)
        {
            vsFeatureFlags = new AsyncLazy<object?>(async () => await serviceProvider.GetServiceAsync<SVsFeatureFlags, object?>(), jtc.Factory);
            localFeaturesPath = new AsyncLazy<string?>(
                async () =>
                {
                    var shell = await serviceProvider.GetServiceAsync<SVsShell, IVsShell>();
                    // The shell's GetProperty runs only after switching to the main thread, and
                    // the switch is cancelled when the IDE shuts down.
                    await jtc.Factory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    if (ErrorHandler.Succeeded(shell.GetProperty(AppDataDirPropertyId, out var dataDir))
                        && dataDir is string appDataDir)
                    {
                        return Path.Combine(appDataDir, "Features");
                    }

                    // A failed lookup or a non-string value yields null, which makes the local
                    // check skip the file test and go straight to the environment variable.
                    return null;
                },
                jtc.Factory);
        }

        /// <summary>
        /// Determine if an experimental feature is enabled, first checking locally and finally on through the SVsFeatureFlags service.
        /// </summary>
        /// <param name="featureName">The feature name.</param>
        /// <param name="defaultValue">The default if the feature is not overridden locally.</param>
        /// <returns>A value indicating whether the feature is enabled.</returns>
        public bool IsFeatureEnabled(string featureName, bool defaultValue = false)
        {
            // A local true short-circuits the IDE query, so local overrides can only turn a
            // feature on; under concurrent calls GetOrAdd may run the factory more than once but
            // stores one value.
            return features.GetOrAdd(
                featureName,
                name => IsFeatureEnabledLocally(featureName) || IsFeatureEnabledIde(featureName, defaultValue));
        }

        private bool IsFeatureEnabledIde(string featureName, bool defaultValue)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IsFeatureEnabledIde));
            var fs = vsFeatureFlags.GetValue();
            // Calls the service's IsFeatureEnabled method by reflection with the name and default,
            // then unboxes the result to bool.
            return (bool)fs!.GetType().InvokeMember(
                "IsFeatureEnabled",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod,
                null,
                fs,
                new object[] { featureName, defaultValue });
        }

        private bool IsFeatureEnabledLocally(string featureName)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(localFeaturesPath.GetValue())
                && File.Exists(Path.Combine(localFeaturesPath.GetValue()!, featureName)))
            {
                return true;
            }

            // For example, MyFeature=TRUE enables MyFeature; any other value, or an unset
            // variable, gives false.
            return string.Equals(Environment.GetEnvironmentVariable(featureName), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
