using GitHub.Evvira.RuntimeInsights;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace GitHub.Evvira
{
    /// <summary>
    /// Bit flags, so each new feature needs the next free power of two (1 &lt;&lt; 1, 1 &lt;&lt; 2,
    /// ...) so values can be combined.
    /// </summary>
    [Flags]
    internal enum EvviraFeatures
    {
        None = 0,
        SemanticFiltering = 1 << 0,
    }

    internal interface IEvviraFeatureFlagsProvider
    {
        Task<EvviraFeatures> GetValueAsync();
    }

    /// <summary>
    /// Reads each feature once through IFeatureFlags, under the name "GitHub.Evvira.&lt;feature&gt;",
    /// so a marker file, environment variable or IDE flag of that name turns it on or off.
    /// </summary>
    [Export(typeof(IEvviraFeatureFlagsProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class EvviraFeatureFlagsProvider : IEvviraFeatureFlagsProvider
    {
        /// <summary>
        /// Features on unless a flag says otherwise.
        /// </summary>
        private static readonly EvviraFeatures DefaultFeatures = EvviraFeatures.SemanticFiltering;

        private readonly IFeatureFlags _featureFlags;
        private readonly ConcurrentDictionary<EvviraFeatures, bool> _values = new ConcurrentDictionary<EvviraFeatures, bool>();

        [ImportingConstructor]
        public EvviraFeatureFlagsProvider(IFeatureFlags featureFlags)
        {
            _featureFlags = featureFlags;
        }

        public async Task<EvviraFeatures> GetValueAsync()
        {
            // IFeatureFlags asks the IDE's flag service, which must be called on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            var result = EvviraFeatures.None;
            foreach (EvviraFeatures feature in Enum.GetValues(typeof(EvviraFeatures)))
            {
                if (feature != EvviraFeatures.None
                    && _values.GetOrAdd(feature, f => _featureFlags.IsFeatureEnabled(Constants.FeatureName + "." + f, DefaultFeatures.HasFlag(f))))
                {
                    result |= feature;
                }
            }

            return result;
        }
    }
}
