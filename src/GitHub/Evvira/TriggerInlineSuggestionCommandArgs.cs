using System.ComponentModel.Composition;
using static GitHub.Evvira.Constants;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Utilities;

namespace GitHub.Evvira
{
    /// <summary>
    /// Carries the extra state a trigger needs beyond the view and buffer of a plain editor
    /// command.
    /// </summary>
    internal class TriggerInlineSuggestionCommandArgs: EditorCommandArgs
    {
        // Dictates whether Alt+] (for "next") or Alt+[ (for "previous") was pressed
        public bool Cycling { get; }

        // Used for updating the suggestion in the completion panel
        public string PanelId { get; }

        /// <summary>
        /// Both optional values default to a plain, non-cycling request with no panel to update.
        /// </summary>
        public TriggerInlineSuggestionCommandArgs(ITextView textView, ITextBuffer subjectBuffer, bool cycling = false, string panelId = null)
            : base(textView, subjectBuffer)
        {
            this.Cycling = cycling;
            this.PanelId = panelId;
        }
    }

}
