/*
 * Lets callers find the editor's active text view, synchronously or asynchronously, and the
 * content type of the active view.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.LanguageServer.Protocol;

namespace GitHub.Evvira
{
    internal interface IActiveViewProvider
    {
        IContentType GetActiveContentType();

        IWpfTextView GetActiveTextView();

        Task<IWpfTextView> GetActiveTextViewAsync();
    }
}
