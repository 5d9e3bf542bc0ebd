// Stand-in for Roslyn's editor text bridge (Microsoft.CodeAnalysis.EditorFeatures.Text), which
// Visual Studio ships and no registry serves: an editor buffer seen as a Roslyn text container,
// a snapshot as source text, and the workspace documents opened on a buffer. Inside Visual Studio
// the real assembly loads instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Text;

namespace Microsoft.CodeAnalysis.Text
{
    public static class Extensions
    {
        /// <summary>
        /// One container per buffer, so a workspace that opened a document on it finds it again.
        /// </summary>
        public static SourceTextContainer AsTextContainer(this ITextBuffer buffer)
            => buffer.Properties.GetOrCreateSingletonProperty(typeof(TextBufferContainer), () => new TextBufferContainer(buffer));

        public static SourceText AsText(this ITextSnapshot snapshot)
            => new SnapshotSourceText(snapshot, (TextBufferContainer)snapshot.TextBuffer.AsTextContainer());

        /// <summary>
        /// The documents that workspaces opened on this buffer, as their current solutions hold
        /// them.
        /// </summary>
        public static IEnumerable<Document> GetRelatedDocuments(this ITextBuffer buffer)
        {
            var container = buffer.AsTextContainer();
            if (!Workspace.TryGetWorkspace(container, out var workspace))
            {
                return Enumerable.Empty<Document>();
            }

            var solution = workspace.CurrentSolution;
            return workspace.GetRelatedDocumentIds(container).Select(solution.GetDocument).Where(d => d != null).ToList();
        }

        private class TextBufferContainer : SourceTextContainer
        {
            private readonly ITextBuffer _buffer;

            public TextBufferContainer(ITextBuffer buffer)
            {
                _buffer = buffer;
                _buffer.Changed += OnBufferChanged;
            }

            public override SourceText CurrentText => new SnapshotSourceText(_buffer.CurrentSnapshot, this);

            public override event EventHandler<TextChangeEventArgs> TextChanged;

            private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
            {
                var changes = e.Changes.Select(c => new TextChangeRange(new TextSpan(c.OldPosition, c.OldLength), c.NewLength)).ToList();
                TextChanged?.Invoke(this, new TextChangeEventArgs(new SnapshotSourceText(e.Before, this), new SnapshotSourceText(e.After, this), changes));
            }
        }

        private class SnapshotSourceText : SourceText
        {
            private readonly ITextSnapshot _snapshot;
            private readonly SourceTextContainer _container;

            public SnapshotSourceText(ITextSnapshot snapshot, SourceTextContainer container)
            {
                _snapshot = snapshot;
                _container = container;
            }

            public override Encoding Encoding => null;

            public override int Length => _snapshot.Length;

            public override char this[int position] => _snapshot[position];

            public override SourceTextContainer Container => _container;

            public override void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count)
                => _snapshot.CopyTo(sourceIndex, destination, destinationIndex, count);
        }
    }
}
