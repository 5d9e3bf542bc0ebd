/*
 * Read-only view of a proposal: its completions, the edits as an immutable array, and an index.
 */
using GitHub.Evvira;
using Microsoft.VisualStudio.LanguageServer.Protocol;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell;

namespace GitHub.Evvira
{
    public interface IEvviraProposal
    {
        IReadOnlyList<Completion> Completions { get; }
        ImmutableArray<EvviraProposedEdit> Edits { get; }
        int Index { get; }
    }
}
