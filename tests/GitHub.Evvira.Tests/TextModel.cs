/*
 * Fakes an editor text buffer for tests: a Moq-backed ITextBuffer whose CurrentSnapshot reads the
 * _current field on every access, so code already holding the buffer sees each Replace. Each
 * snapshot splits its text into Line records using the editor's line break characters. Each
 * Version links to the next one together with the single Change that produced it. Replace is the
 * only way to advance the buffer: it builds the new text, chains the versions, then swaps in the
 * new snapshot. Tracking points and spans, and the old and new text of a change, throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Moq;

namespace GitHub.Evvira.Tests
{
    /// <summary>
    /// A text buffer whose snapshots split lines as the editor does and whose versions record
    /// their changes, so points translate between snapshots.
    /// </summary>
    internal class TextModel
    {
        /// <summary>
        /// Moq mock whose Object serves as the buffer shared by every snapshot and version.
        /// </summary>
        private readonly Mock<ITextBuffer> _buffer = new Mock<ITextBuffer>();
        /// <summary>
        /// Replaced by each Replace call, and read lazily through the CurrentSnapshot setup.
        /// </summary>
        private Snapshot _current;

        public TextModel(string text, string contentType = "CSharp")
        {
            var type = ContentType(contentType);
            _buffer.SetupGet(b => b.ContentType).Returns(type.Object);
            // Passing a lambda makes Moq evaluate _current on every get, instead of freezing the
            // first snapshot.
            _buffer.SetupGet(b => b.CurrentSnapshot).Returns(() => _current);
            // The collection is created once here, so every read of Properties returns the same
            // instance and stored properties persist.
            _buffer.SetupGet(b => b.Properties).Returns(new PropertyCollection());
            // The first snapshot gets version number 0.
            _current = new Snapshot(_buffer.Object, type.Object, text, new Version(_buffer.Object, 0, text.Length));
        }

        public ITextBuffer Buffer => _buffer.Object;

        public ITextSnapshot Current => _current;

        /// <summary>
        /// Builds a content type that reports name as both its type and display name. IsOfType
        /// returns true only for name, compared case-insensitively, so the type has no base types.
        /// </summary>
        public static Mock<IContentType> ContentType(string name)
        {
            var type = new Mock<IContentType>();
            type.SetupGet(t => t.TypeName).Returns(name);
            type.SetupGet(t => t.DisplayName).Returns(name);
            type.Setup(t => t.IsOfType(It.IsAny<string>())).Returns<string>(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return type;
        }

        /// <summary>
        /// Replaces oldLength characters at position with newText in a new current snapshot.
        /// </summary>
        public ITextSnapshot Replace(int position, int oldLength, string newText)
        {
            // Positions refer to the current snapshot; a position or oldLength outside its text
            // makes Substring throw ArgumentOutOfRangeException before any state changes.
            var text = _current.GetText();
            // Example: "hello" with Replace(1, 3, "EY") keeps "h", inserts "EY" and keeps "o",
            // giving "hEYo".
            text = text.Substring(0, position) + newText + text.Substring(position + oldLength);
            var version = (Version)_current.Version;
            // The old version records Change(1, 3, 2) in the example, with Delta -1. It links to a
            // version numbered one higher whose Length is the new text length, 4.
            version.SetNext(new Change(position, oldLength, newText.Length), new Version(_buffer.Object, version.VersionNumber + 1, text.Length));
            // The new snapshot keeps the old content type, and only from here on does
            // CurrentSnapshot return it.
            _current = new Snapshot(_buffer.Object, _current.ContentType, text, version.Next);
            return _current;
        }

        /// <summary>
        /// Snapshot holding its text and the lines split from it once, at construction.
        /// </summary>
        private class Snapshot : ITextSnapshot
        {
            private readonly string _text;
            private readonly List<Line> _lines = new List<Line>();

            public Snapshot(ITextBuffer buffer, IContentType contentType, string text, ITextVersion version)
            {
                TextBuffer = buffer;
                ContentType = contentType;
                Version = version;
                _text = text;

                // Offset where the line being scanned begins.
                int start = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    // A CR followed by LF counts as one two-character break. A lone CR, LF, NEL,
                    // LS or PS counts as one character, and so does a CR at the very end.
                    int breakLength = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2
                        : "\r\n\u0085\u2028\u2029".IndexOf(text[i]) >= 0 ? 1 : 0;
                    if (breakLength > 0)
                    {
                        _lines.Add(new Line(this, _lines.Count, start, i - start, breakLength));
                        // Skips the LF of a CRLF so it is not seen as a second break.
                        i += breakLength - 1;
                        start = i + 1;
                    }
                }

                // The text after the last break always forms a final line with no break. So
                // "a\r\nb\n" has three lines, the last one empty, and empty text has one empty
                // line.
                _lines.Add(new Line(this, _lines.Count, start, text.Length - start, 0));
            }

            public ITextBuffer TextBuffer { get; }
            public IContentType ContentType { get; }
            public ITextVersion Version { get; }
            public int Length => _text.Length;
            public int LineCount => _lines.Count;
            public char this[int position] => _text[position];
            public IEnumerable<ITextSnapshotLine> Lines => _lines;

            public string GetText(Span span) => _text.Substring(span.Start, span.Length);
            public string GetText(int startIndex, int length) => _text.Substring(startIndex, length);
            public string GetText() => _text;
            public char[] ToCharArray(int startIndex, int length) => _text.ToCharArray(startIndex, length);
            public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => _text.CopyTo(sourceIndex, destination, destinationIndex, count);
            public ITextSnapshotLine GetLineFromLineNumber(int lineNumber) => _lines[lineNumber];
            /// <summary>
            /// Scans for the last line starting at or before position, so Length maps to the final
            /// line and a negative position makes Last throw InvalidOperationException.
            /// </summary>
            public ITextSnapshotLine GetLineFromPosition(int position) => _lines.Last(l => l.Start.Position <= position);
            public int GetLineNumberFromPosition(int position) => GetLineFromPosition(position).LineNumber;
            public void Write(TextWriter writer, Span span) => writer.Write(GetText(span));
            public void Write(TextWriter writer) => writer.Write(_text);

            /// <summary>
            /// Tracking is not modelled here; versions only expose their recorded changes.
            /// </summary>
            public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
            public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        }

        /// <summary>
        /// One line of a snapshot, stored as a start offset, a content length and a break length;
        /// points and spans are built from these on each access.
        /// </summary>
        private class Line : ITextSnapshotLine
        {
            private readonly Snapshot _snapshot;
            private readonly int _start;

            public Line(Snapshot snapshot, int lineNumber, int start, int length, int lineBreakLength)
            {
                _snapshot = snapshot;
                _start = start;
                LineNumber = lineNumber;
                Length = length;
                LineBreakLength = lineBreakLength;
            }

            public ITextSnapshot Snapshot => _snapshot;
            public int LineNumber { get; }
            public int Length { get; }
            public int LineBreakLength { get; }
            public int LengthIncludingLineBreak => Length + LineBreakLength;
            public SnapshotPoint Start => new SnapshotPoint(_snapshot, _start);
            public SnapshotPoint End => new SnapshotPoint(_snapshot, _start + Length);
            public SnapshotPoint EndIncludingLineBreak => new SnapshotPoint(_snapshot, _start + LengthIncludingLineBreak);
            public SnapshotSpan Extent => new SnapshotSpan(Start, End);
            public SnapshotSpan ExtentIncludingLineBreak => new SnapshotSpan(Start, EndIncludingLineBreak);

            public string GetText() => _snapshot.GetText(_start, Length);
            public string GetTextIncludingLineBreak() => _snapshot.GetText(_start, LengthIncludingLineBreak);
            /// <summary>
            /// The break text is the LineBreakLength characters after the content, which is empty
            /// for the final line.
            /// </summary>
            public string GetLineBreakText() => _snapshot.GetText(_start + Length, LineBreakLength);
        }

        /// <summary>
        /// Node in a singly linked chain of versions; Next stays null until Replace advances past
        /// it.
        /// </summary>
        private class Version : ITextVersion
        {
            /// <summary>
            /// Replace calls SetNext once per version, so this list holds at most one change.
            /// </summary>
            private readonly List<ITextChange> _changes = new List<ITextChange>();

            public Version(ITextBuffer buffer, int versionNumber, int length)
            {
                TextBuffer = buffer;
                VersionNumber = versionNumber;
                // Always the same as VersionNumber.
                ReiteratedVersionNumber = versionNumber;
                Length = length;
            }

            public ITextVersion Next { get; private set; }
            public int Length { get; }
            /// <summary>
            /// Each read wraps a new copy of the recorded changes, so callers cannot alter this
            /// list.
            /// </summary>
            public INormalizedTextChangeCollection Changes => new ChangeCollection(_changes);
            public ITextBuffer TextBuffer { get; }
            public int VersionNumber { get; }
            public int ReiteratedVersionNumber { get; }

            public void SetNext(ITextChange change, ITextVersion next)
            {
                _changes.Add(change);
                Next = next;
            }

            public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
            public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw new NotSupportedException();
            public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
            public ITrackingSpan CreateCustomTrackingSpan(Span span, TrackingFidelityMode trackingFidelity, object customState, CustomTrackToVersion behavior) => throw new NotSupportedException();
        }

        /// <summary>
        /// Exposes the recorded changes as a list, with IncludesLineChanges fixed to true.
        /// </summary>
        private class ChangeCollection : List<ITextChange>, INormalizedTextChangeCollection
        {
            public ChangeCollection(IEnumerable<ITextChange> changes) : base(changes)
            {
            }

            public bool IncludesLineChanges => true;
        }

        /// <summary>
        /// Records a single edit by its position and lengths only; the texts are not kept.
        /// </summary>
        private class Change : ITextChange
        {
            public Change(int position, int oldLength, int newLength)
            {
                // With one change per version, the edit starts at the same offset in the old and
                // the new text.
                OldPosition = NewPosition = position;
                OldLength = oldLength;
                NewLength = newLength;
            }

            public int OldPosition { get; }
            public int NewPosition { get; }
            public int OldLength { get; }
            public int NewLength { get; }
            /// <summary>
            /// Positive when the text grows; the example Change(1, 3, 2) gives -1, with OldEnd 4
            /// and NewEnd 3.
            /// </summary>
            public int Delta => NewLength - OldLength;
            public int OldEnd => OldPosition + OldLength;
            public int NewEnd => NewPosition + NewLength;
            public Span OldSpan => new Span(OldPosition, OldLength);
            public Span NewSpan => new Span(NewPosition, NewLength);
            /// <summary>
            /// Only lengths are stored, so reading either text throws.
            /// </summary>
            public string OldText => throw new NotSupportedException();
            public string NewText => throw new NotSupportedException();
            public int LineCountDelta => 0;
        }
    }
}
