/*
 * Builds read-only editor views over a source string and registers each one with this Roslyn
 * workspace as a single-document project, so the buffer text is tied to a workspace document for
 * as long as the caller holds the returned handle. Each call creates a text buffer (or a
 * projection buffer over a slice of it), attaches a file path, adds a fresh project, opens its
 * document on the underlying buffer's text and creates a WPF view. Disposing the handle removes
 * that project again. The projection path uses the extension methods below, which find the
 * smallest indentation among the exposed lines and strip that much from the start of each line.
 */
#pragma warning disable IDE0005 // Using directive is unnecessary.
using GitHub.Evvira.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Shared.Extensions;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.Text.Shared.Extensions;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Workspace = Microsoft.CodeAnalysis.Workspace;
#pragma warning restore IDE0005 // Using directive is unnecessary.

namespace GitHub.Evvira
{
#pragma warning disable CA1822 // Mark members as static
#pragma warning disable UseAsyncSuffix
    [Export]
    internal class ColorizedTextFactory : Workspace
    {
        private readonly ITextBufferFactoryService textBufferFactory;
        private readonly ITextEditorFactoryService editorFactory;
        private readonly ITextDocumentFactoryService textDocumentFactoryService;
        private readonly IProjectionBufferFactoryService projectionBufferFactoryService;
        private readonly LanguageMapper languageMapper;

        /// <summary>
        /// MEF supplies every service here; the base workspace reuses the host services of the
        /// running Visual Studio workspace, under the workspace kind "MiscellaneousFiles".
        /// </summary>
        [ImportingConstructor]
        public ColorizedTextFactory(VisualStudioWorkspace visualStudioWorkspace, ITextBufferFactoryService textBufferFactory, ITextEditorFactoryService editorFactory, ITextDocumentFactoryService textDocumentFactoryService, IProjectionBufferFactoryService projectionBufferFactoryService, LanguageMapper languageMapper)
            : base(visualStudioWorkspace.Services.HostServices, "MiscellaneousFiles")
        {
            this.textBufferFactory = textBufferFactory;
            this.editorFactory = editorFactory;
            this.textDocumentFactoryService = textDocumentFactoryService;
            this.projectionBufferFactoryService = projectionBufferFactoryService;
            this.languageMapper = languageMapper;

            // The workspace starts from a snapshot of the Visual Studio solution, so each project
            // added later is layered on top of that snapshot rather than an empty solution.
            SetCurrentSolution(visualStudioWorkspace.CurrentSolution);
        }

        /// <summary>
        /// Shared by both public factory methods: it creates the view, sizes it to fit the whole
        /// text and turns off current-line highlighting and error squiggles.
        /// </summary>
        IWpfTextView CreateTextView(ITextBuffer textBuffer)
        {
            var view = editorFactory.CreateTextView(textBuffer, editorFactory.CreateTextViewRoleSet(PredefinedTextViewRoles.Interactive, PredefinedTextViewRoles.Structured, PredefinedTextViewRoles.Zoomable));
            // Height is one line height per snapshot line, e.g. 10 lines at 16 units each gives
            // 160; the view only grows, since an unset (NaN) or smaller height is replaced and a
            // larger one is kept.
            var suggestedHeight = view.LineHeight * view.TextBuffer.CurrentSnapshot.LineCount;
            if (double.IsNaN(view.VisualElement.Height) ||
                suggestedHeight > view.VisualElement.Height)
                view.VisualElement.Height = suggestedHeight;
            view.Options.SetOptionValue(DefaultWpfViewOptions.EnableHighlightCurrentLineId, false);
            view.Options.SetOptionValue(DefaultTextViewOptions.ShowErrorSquigglesId, false);
            return view;
        }

        /// <summary>
        /// Caller owns the returned handle and must dispose it, or the project added here stays in
        /// the workspace.
        /// </summary>
        public IDisposable<ITextView> CreateTextView(string source, string filePath, IContentType contentType)
        {
            var textBuffer = textBufferFactory.CreateTextBuffer(source, contentType);
            // The document is created only to give the buffer a file path; its return value is not
            // kept.
            textDocumentFactoryService.CreateTextDocument(textBuffer, filePath);
            var projectInfo = CreateProjectInfoForDocument(filePath, contentType);
            OnProjectAdded(projectInfo);
            // A project built here always holds exactly one document, so Single cannot throw;
            // opening it on the buffer's container links workspace text to the editor buffer.
            OnDocumentOpened(projectInfo.Documents.Single().Id, textBuffer.AsTextContainer());
            var textView = CreateTextView(textBuffer);
            return new DisposableTextView(this, textView, projectInfo);
        }

        /// <summary>
        /// Same sequence as the method above, but the view shows only the span at start and length
        /// of the source, with common indentation removed.
        /// </summary>
        public IDisposable<ITextView> CreateProjectionTextView(string source, string filePath, IContentType contentType, int start, int length, IEditorOptions editorOptions)
        {
            var textBuffer = textBufferFactory.CreateTextBuffer(source, contentType);
            // Throws if start and length fall outside the source text, because the snapshot span
            // is checked against it.
            var projectionBuffer = projectionBufferFactoryService.CreateProjectionBufferWithoutIndentation(editorOptions, contentType, new SnapshotSpan(textBuffer.CurrentSnapshot, start, length));
            textDocumentFactoryService.CreateTextDocument(projectionBuffer, filePath);
            var projectInfo = CreateProjectInfoForDocument(filePath, contentType);
            OnProjectAdded(projectInfo);
            // The workspace document is opened on the full source buffer, while the view below
            // shows the projection buffer built over it.
            OnDocumentOpened(projectInfo.Documents.Single().Id, textBuffer.AsTextContainer());
            var textView = CreateTextView(projectionBuffer);

            return new DisposableTextView(this, textView, projectInfo);
        }

        /// <summary>
        /// Gives every call its own project, document id and assembly name, so several views can
        /// exist in the workspace at once.
        /// </summary>
        ProjectInfo CreateProjectInfoForDocument(string filePath, IContentType contentType)
        {
            // For "Foo.cs" the extension passed is "cs", without the leading dot; the language
            // mapper receives it alongside the content type.
            string programmingLanguage = languageMapper.GetLanguage(contentType, Path.GetExtension(filePath).TrimStart('.')).Name;

            // Any language other than C#, Visual Basic or F# falls back to C#, so the project is
            // always created with one of these three.
            if (programmingLanguage != LanguageNames.CSharp &&
                programmingLanguage != LanguageNames.VisualBasic &&
                programmingLanguage != LanguageNames.FSharp)
                programmingLanguage = LanguageNames.CSharp;

            var projectId = ProjectId.CreateNewId("Miscellaneous Files Project for " + filePath);
            var documentId = DocumentId.CreateNewId(projectId, filePath);
            // The trailing true marks the document as generated; there is no loader, so its text
            // comes only from the buffer opened on it.
            var documentInfo = DocumentInfo.Create(documentId, filePath, null, SourceCodeKind.Regular, null, filePath, true);

            // The "N" format gives 32 hex digits with no hyphens, so every project gets an
            // assembly name no other project shares.
            var assemblyName = Guid.NewGuid().ToString("N");

            var projectInfo = ProjectInfo.Create(
              projectId,
              VersionStamp.Create(),
              name: "EvviraMiscFiles",
              assemblyName,
              programmingLanguage,
              filePath: null,
              outputFilePath: null,
              compilationOptions: null,
              parseOptions: null,
              documents: new[] { documentInfo },
              projectReferences: null,
              metadataReferences: null,
              analyzerReferences: null,
              additionalDocuments: null,
              isSubmission: false,
              hostObjectType: null,
              outputRefFilePath: null
              );

            return projectInfo;
        }

        /// <summary>
        /// Wraps the view with the project it was registered under; Dispose removes only that
        /// project and leaves the view itself to its owner.
        /// </summary>
        class DisposableTextView : IDisposable<ITextView>
        {
            readonly ColorizedTextFactory colorized;
            readonly ProjectInfo projectInfo;

            public DisposableTextView(ColorizedTextFactory colorized, ITextView textView, ProjectInfo projectInfo)
            {
                this.colorized = colorized;
                Value = textView;
                this.projectInfo = projectInfo;
            }

            public ITextView Value { get; }

            public void Dispose() => colorized.OnProjectRemoved(projectInfo.Id);
        }
    }
#pragma warning restore CA1822 // Mark members as static
}

namespace Microsoft.CodeAnalysis.Text.Shared.Extensions
{
    internal static class IProjectionBufferFactoryServiceExtensions
    {
        public const string RoslynPreviewContentType = "RoslynPreviewContentType";

        /// <summary>
        /// The cast picks the IEnumerable overload below; without it this call would resolve to
        /// this same params overload and recurse.
        /// </summary>
        public static IProjectionBuffer CreateProjectionBufferWithoutIndentation(
            this IProjectionBufferFactoryService factoryService,
            IEditorOptions editorOptions,
            IContentType contentType = null,
            params SnapshotSpan[] exposedSpans)
        {
            return factoryService.CreateProjectionBufferWithoutIndentation(editorOptions, contentType, (IEnumerable<SnapshotSpan>)exposedSpans);
        }

        public static IProjectionBuffer CreateProjectionBufferWithoutIndentation(
            this IProjectionBufferFactoryService factoryService,
            IEditorOptions editorOptions,
            IContentType contentType,
            IEnumerable<SnapshotSpan> exposedSpans)
        {
            // Normalizing sorts the spans and merges overlapping or touching ones, so the lines
            // below are visited in order and none appears twice.
            NormalizedSnapshotSpanCollection exposedCollection = new(exposedSpans);
            if (exposedCollection.Count > 0)
            {
                // Spans are moved to the current snapshot of the first span's buffer, so spans
                // taken from an older snapshot still line up with the text read below.
                ITextBuffer exposedBuffer = exposedCollection.First().Snapshot.TextBuffer;
                ITextSnapshot exposedBufferCurrentSnapshot = exposedBuffer.CurrentSnapshot;
                exposedCollection = new NormalizedSnapshotSpanCollection(
                    exposedCollection.Select(
                        s => s.TranslateTo(exposedBufferCurrentSnapshot, SpanTrackingMode.EdgeExclusive)));
            }

            contentType ??= factoryService.ProjectionContentType;
            // The buffer starts empty; all spans are inserted later in a single call, and with no
            // exposed spans it stays empty.
            var buffer = factoryService.CreateProjectionBuffer(null, Array.Empty<object>(), ProjectionBufferOptions.None, contentType);
            if (exposedCollection.Count > 0)
            {
                var projectionLineSpans = new List<object>();
                // Computed once over all spans, so every line is trimmed to the same column and
                // relative indentation between lines is kept.
                int indentationColumn = DetermineIndentationColumn(editorOptions, exposedCollection);
                foreach (var exposedSpan in exposedCollection)
                {
                    var bufferSnapshot = exposedSpan.Snapshot;
                    int startLine = bufferSnapshot.GetLineNumberFromPosition(exposedSpan.Start);
                    int endLine = bufferSnapshot.GetLineNumberFromPosition(exposedSpan.End);

                    // Each line becomes its own projected span, which lets the indentation be
                    // removed line by line.
                    for (int i = startLine; i <= endLine; i++)
                    {
                        var line = bufferSnapshot.GetLineFromLineNumber(i);

                        // The line is clipped to the exposed span; the end keeps the line break,
                        // so the projected lines still break where the source did.
                        var start = Math.Max(line.Start, exposedSpan.Start);
                        var end = Math.Min(line.EndIncludingLineBreak, exposedSpan.End);
                        // Only a line whose start lies inside the span is trimmed; a span starting
                        // mid-line keeps its first piece as is.
                        if (line.Start == start)
                        {
                            // The start of lines we're extracting are at the indentation column, so skip past any extra indentation
                            start += line.GetLineOffsetFromColumn(indentationColumn, editorOptions);
                            if (start > end)
                            {
                                // Indentation was greater than the length of the line.  Just clamp to the end.
                                start = end;
                            }
                        }

                        // EdgeExclusive means text inserted at either edge of a line's span is not
                        // pulled into the projection.
                        projectionLineSpans.Add(bufferSnapshot.CreateTrackingSpan(Span.FromBounds(start, end), SpanTrackingMode.EdgeExclusive));
                    }
                }

                buffer.InsertSpans(0, projectionLineSpans);
            }

            return buffer;
        }

        /// <summary>
        /// Returns the smallest column of a first non-whitespace character, e.g. lines at columns 8
        /// and 12 plus a blank line give 8; with no non-blank line it gives 0.
        /// </summary>
        private static int DetermineIndentationColumn(
            IEditorOptions editorOptions, IEnumerable<SnapshotSpan> spans)
        {
            // Determine the indentation level to use by looking at the spans that were
            // provided and picking out the column of the least indented line.
            int? indentationColumn = null;
            foreach (var exposedSpan in spans)
            {
                var bufferSnapshot = exposedSpan.Snapshot;
                var startLine = bufferSnapshot.GetLineNumberFromPosition(exposedSpan.Start);
                var endLine = bufferSnapshot.GetLineNumberFromPosition(exposedSpan.End);

                // If the span starts after the first non-whitespace character of its first line,
                // ignore that line when calculating the indentation column.
                var firstLineOfText = bufferSnapshot.GetLineFromLineNumber(startLine).GetFirstNonWhitespacePosition();
                if (firstLineOfText is int n && n < exposedSpan.Start)
                {
                    startLine++;
                }

                for (var i = startLine; i <= endLine; i++)
                {
                    var line = bufferSnapshot.GetLineFromLineNumber(i);
                    // Blank and whitespace-only lines are skipped, so they cannot drag the minimum
                    // column down to their own length.
                    if (!string.IsNullOrWhiteSpace(line.GetText()))
                    {
                        indentationColumn = indentationColumn == null
                            ? line.GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(editorOptions)
                            : Math.Min(indentationColumn.Value, line.GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(editorOptions));
                    }
                }
            }

            return indentationColumn ?? 0;
        }
    }

    internal static class ITextSnapshotLineExtensions
    {
        /// <summary>
        /// Returns an absolute buffer position, not a column: a line starting at 100 with text "
        /// x" gives 102; a blank or whitespace-only line gives null.
        /// </summary>
        public static int? GetFirstNonWhitespacePosition(this ITextSnapshotLine line)
        {
            var lineText = line.GetText();
            for (var i = 0; i < lineText.Length; i++)
            {
                if (!char.IsWhiteSpace(lineText[i]))
                {
                    return line.Start + i;
                }
            }

            return null;
        }

        /// <summary>
        /// Columns depend on the tab size from the editor options, so tabs count as several columns
        /// rather than one character.
        /// </summary>
        public static int GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(this ITextSnapshotLine line, IEditorOptions editorOptions)
            => line.GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(editorOptions.GetTabSize());

        public static int GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(this ITextSnapshotLine line, int tabSize)
            => line.GetText().GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(tabSize);

        public static int GetLineOffsetFromColumn(this ITextSnapshotLine line, int column, IEditorOptions editorOptions)
            => line.GetText().GetLineOffsetFromColumn(column, editorOptions.GetTabSize());
    }
}
