/*
 * Checks how the builder turns a text view, file path, language, tab options and caret into the
 * document sent to the agent, along with the span a completion will replace. Each test puts the
 * caret right after "Wri". One test edits the buffer after the builder is made, to show that the
 * saved caret is carried onto the newer snapshot.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Moq;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class AgentDocumentBuilderTests
    {
        private const string Text = "class A\n{\n    Console.Wri\n}";

        private static AgentDocumentBuilder Builder(TextModel model, VirtualSnapshotPoint caret, string selectedItem = null, SnapshotSpan? applicableToSpan = null)
        {
            var view = new Mock<ITextView>();
            view.SetupGet(v => v.TextBuffer).Returns(model.Buffer);
            // The view mock sets up only TextBuffer; the path becomes a file URI, and true and 4
            // appear as the document's tab options.
            return new AgentDocumentBuilder(view.Object, "/src/a.cs", "csharp", true, 4, caret, selectedItem, applicableToSpan, null);
        }

        [Fact]
        public void TheDocumentCarriesUriVersionCaretAndTabOptions()
        {
            var model = new TextModel(Text);
            var caret = new VirtualSnapshotPoint(model.Current, Text.IndexOf("Wri") + 3);

            var result = Builder(model, caret).DocumentForSnapshot();

            Assert.Equal(new Document("file:///src/a.cs", 0, new Position(2, 15), true, 4, "csharp", "/src/a.cs"), result.Document);
            Assert.Equal(new SnapshotSpan(caret.Position, 0), result.InsertAt);
        }

        [Fact]
        public void AnOlderCaretIsCarriedToTheCurrentSnapshot()
        {
            var model = new TextModel(Text);
            var caret = new VirtualSnapshotPoint(model.Current, Text.IndexOf("Wri") + 3);
            var builder = Builder(model, caret);
            // Inserting five characters and one line break at the start moves the caret one line
            // down with its column unchanged, and the version becomes 1.
            var current = model.Replace(0, 0, "// x\n");

            var older = builder.DocumentForSnapshot();
            var now = builder.DocumentForCurrentSnapshot();

            Assert.Equal((0, new Position(2, 15)), (older.Document.Version, older.Document.Position));
            Assert.Equal((1, new Position(3, 15)), (now.Document.Version, now.Document.Position));
            // InsertAt stays empty but now sits at the old offset plus the five inserted
            // characters.
            Assert.Equal(new SnapshotSpan(current, caret.Position.Position + 5, 0), now.InsertAt);
        }

        [Fact]
        public void ASelectedIntelliSenseItemIsSentWithTheSpanItReplaces()
        {
            var model = new TextModel(Text);
            var start = Text.IndexOf("Wri");
            var applicableToSpan = new SnapshotSpan(model.Current, start, 3);

            var result = Builder(model, new VirtualSnapshotPoint(model.Current, start + 3), "WriteLine", applicableToSpan).DocumentForSnapshot();

            Assert.Equal(applicableToSpan, result.InsertAt);
            Assert.Equal(new SelectedCompletionInfo("WriteLine", new Range(new Position(2, 12), new Position(2, 15))), result.Document.SelectedCompletionInfo);
        }
    }
}
