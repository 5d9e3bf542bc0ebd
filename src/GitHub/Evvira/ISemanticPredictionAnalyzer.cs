using System.Threading;
using System.Threading.Tasks;
using GitHub.Evvira.CSharpFilters;
using Microsoft.VisualStudio.Text;

namespace GitHub.Evvira
{
    /// <summary>
    /// Compiles the document with each completion in place and keeps those whose diagnostics the
    /// allowlists accept.
    /// </summary>
    internal interface ISemanticPredictionAnalyzer
    {
        Task<SemanticModelResult> AnalyzeAsync(SnapshotPoint position, Completion[] completions, CancellationToken cancellationToken);
    }
}
