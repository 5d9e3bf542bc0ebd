using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace GitHub.Evvira
{
    /// <summary>
    /// What the extension needs to know of a view: the file behind its document buffer.
    /// </summary>
    class ViewInfo
    {
        private readonly BufferInfo bufferInfo;

        public ViewInfo(ITextView view, ITextDocumentFactoryService textDocumentFactoryService)
        {
            // The document buffer, not the view's own, holds the file when the view shows a
            // projection of it.
            bufferInfo = new BufferInfo(view.TextDataModel.DocumentBuffer, textDocumentFactoryService);
        }

        public string FileExtension => bufferInfo.FileExtension;

        /// <summary>
        /// Only documents saved as local files are sent to the agent.
        /// </summary>
        public bool IsEvviraCompatible => bufferInfo.FilePathExists;
    }
}
