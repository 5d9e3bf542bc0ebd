using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira;

/// <summary>
/// Exports the <see cref="FeatureDefinition"/> used by the extension's features.
/// </summary>
internal class EvviraFeatureDefinition
{
    /// <summary>
    /// MEF fills this field during composition.
    /// </summary>
    [Export]
    [Name(Constants.FeatureName)]
    public FeatureDefinition EvviraFeature = null!;
}
