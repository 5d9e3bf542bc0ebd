using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace GitHub.Evvira
{
    /// <summary>
    /// Builds the agent's view of the document at the caret. With an IntelliSense item selected,
    /// the suggestion goes after the item's applicable span, which the editor fills with the item
    /// on commit, so the agent is told the item and the span it replaces.
    /// </summary>
    internal class AgentDocumentBuilder
    {
        private readonly ITextView _view;
        private readonly string _path;
        private readonly string _langId;
        private readonly bool _insertSpaces;
        private readonly int _tabSize;
        private readonly VirtualSnapshotPoint _caret;
        private readonly string _originalText;
        private readonly SnapshotSpan? _applicableToSpan;
        private readonly string _tooltipSignature;

        public AgentDocumentBuilder(ITextView view, string path, string langId, bool insertSpaces, int tabSize, VirtualSnapshotPoint caret, string originalText, SnapshotSpan? applicableToSpan, string tooltipSignature)
        {
            _view = view;
            _path = path;
            _langId = langId;
            _insertSpaces = insertSpaces;
            _tabSize = tabSize;
            _caret = caret;
            _originalText = originalText;
            _applicableToSpan = applicableToSpan;
            _tooltipSignature = tooltipSignature;
        }

        /// <summary>
        /// The document as of the caret's snapshot.
        /// </summary>
        public AgentDocument DocumentForSnapshot() => Build(_caret.Position.Snapshot);

        /// <summary>
        /// The document as the buffer reads now, so its version matches the agent's copy after
        /// edits made while a request was in flight.
        /// </summary>
        public AgentDocument DocumentForCurrentSnapshot() => Build(_view.TextBuffer.CurrentSnapshot);

        private AgentDocument Build(ITextSnapshot snapshot)
        {
            var caret = _caret.Position.TranslateTo(snapshot, PointTrackingMode.Positive);
            var insertAt = _applicableToSpan is SnapshotSpan span && _originalText != null
                ? span.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive)
                : new SnapshotSpan(caret, 0);

            var selectedCompletionInfo = _applicableToSpan.HasValue && _originalText != null
                ? new SelectedCompletionInfo(_originalText, ToRange(insertAt))
                : null;

            // The uri is written as textDocument/didOpen writes it, so the agent finds its copy.
            var uri = Uri.TryCreate(_path, UriKind.Absolute, out var fileUri) ? fileUri.ToString() : _path;
            var document = new Document(uri, snapshot.Version.VersionNumber, ToPosition(caret), _insertSpaces, _tabSize, _langId, _path, selectedCompletionInfo, _tooltipSignature);
            return new AgentDocument(document, insertAt);
        }

        private static Range ToRange(SnapshotSpan span) => new Range(ToPosition(span.Start), ToPosition(span.End));

        private static Position ToPosition(SnapshotPoint point)
        {
            var line = point.GetContainingLine();
            return new Position(line.LineNumber, point.Position - line.Start.Position);
        }
    }
}
