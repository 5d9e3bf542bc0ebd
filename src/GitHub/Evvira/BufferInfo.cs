using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;

namespace GitHub.Evvira
{
    class BufferInfo
    {
        private readonly ITextBuffer buffer;
        private readonly ITextDocumentFactoryService factorySvc;

        public BufferInfo(ITextBuffer buffer, ITextDocumentFactoryService factorySvc)
        {
            this.buffer = buffer;
            this.factorySvc = factorySvc;
        }

        public ITextBuffer Buffer => buffer;

        // We first check the built in buffer to see if there is a file path.
        // If there is none, we take the first file path found among the source buffers.
        public string FilePath => BufferFilePath(Buffer) ?? SourceBufferFilePath;

        /// <summary>
        /// Returns null when there are no source buffers or none of them maps to a document.
        /// </summary>
        private string SourceBufferFilePath => SourceBuffers.Select(b => BufferFilePath(b)).FirstOrDefault(path => path != null);

        // Not sure if this case is possible, but it seems like we cannot assume that the buffer
        // must be an IProjectionBuffer.
        private IList<ITextBuffer> SourceBuffers => (Buffer as IProjectionBuffer)?.SourceBuffers ?? ImmutableList<ITextBuffer>.Empty;

        // On VS file paths can be urls which don't resolve to local files. This can be the case for
        // things like Git repositories.
        public bool FilePathExists => this.FilePath is string path && File.Exists(path) && this.IsAbsolutePath(path);

        // We automatically trim the extension to allow us to use the extension when checking excludes.
        public string FileExtension => Path.GetExtension(this.FilePath)?.Trim('.');

        private bool IsAbsolutePath(string path)
        {
            // Forward slashes are turned into backslashes first so Windows paths written with
            // either separator parse the same way.
            return Uri.TryCreate(path.Replace('/', '\\'), UriKind.Absolute, out _);
        }

        private string BufferFilePath(ITextBuffer buffer)
        {
            // Returns null for buffers with no backing text document.
            return factorySvc.TryGetTextDocument(buffer, out var doc) ? doc.FilePath : null;
        }
    }
}
