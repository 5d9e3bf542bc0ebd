using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;

namespace GitHub.Evvira
{
    /// <summary>
    /// The completions panel.
    /// </summary>
    internal interface IEvviraWindow
    {
        bool IsVisible { get; }

        /// <summary>
        /// Shows the panel for a new request; solutionsCount is how many solutions the agent said
        /// it will send, 0 while unknown.
        /// </summary>
        void Show(ITextView textView, string panelId, int solutionsCount = 0);
    }

    internal interface IEvviraToolWindowProvider
    {
        /// <summary>
        /// Finds or creates the package's panel; null when the package cannot be loaded.
        /// </summary>
        Task<IEvviraWindow> GetWindowAsync();
    }
}
