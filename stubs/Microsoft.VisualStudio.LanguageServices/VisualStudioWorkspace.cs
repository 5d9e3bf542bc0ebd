// Stand-in for Visual Studio's Roslyn workspace (Microsoft.VisualStudio.LanguageServices), which
// only the IDE creates and exports; inside Visual Studio the real assembly loads instead.
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host;

namespace Microsoft.VisualStudio.LanguageServices
{
    /// <summary>
    /// The IDE's workspace of the open solution; the extension reads its services and solution.
    /// </summary>
    public abstract class VisualStudioWorkspace : Workspace
    {
        protected VisualStudioWorkspace(HostServices hostServices)
            : base(hostServices, WorkspaceKind.Host)
        {
        }
    }
}
