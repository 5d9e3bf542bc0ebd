using GitHub.Evvira.RuntimeInsights;
using System;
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
    /// Reads each feature through IFeatureFlags, which keeps its first answer, under the name
    /// "GitHub.Evvira.&lt;feature&gt;", so a marker file, environment variable or IDE flag of that
    /// name turns it on or off.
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
                    && _featureFlags.IsFeatureEnabled(Constants.FeatureName + "." + feature, DefaultFeatures.HasFlag(feature)))
                {
                    result |= feature;
                }
            }

            return result;
        }
    }
}
