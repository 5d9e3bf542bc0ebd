using GitHub.Evvira.RuntimeInsights;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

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
}
