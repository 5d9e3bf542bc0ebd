/*
 * Tests the trimming and checks applied to agent completions before they are shown. These cover
 * rejecting empty text, and text that starts an identifier while IntelliSense has an item, and
 * blanking braces the surrounding code already has. They also cover trimming blank lines, dropping
 * repeats, whitespace-insensitive matching, and which caret positions allow a prediction.
 */
using System;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using Xunit;

namespace GitHub.Evvira.Tests
{
    public class CompletionFilterTests
    {
        private static Completion Completion(string text, string displayText = null)
            => new Completion(text, new Range(new Position(0, 0), new Position(0, 0)), displayText ?? text, new Position(0, 0), Guid.NewGuid().ToString());

        /// <summary>
        /// The caret at the end of the given text, which is followed by rest.
        /// </summary>
        private static SnapshotPoint CaretAfter(string before, string rest = "")
            => new SnapshotPoint(new TextModel(before + rest).Current, before.Length);

        [Fact]
        public void EmptyTextAndIdentifierStartUnderIntelliSenseAreRejected()
        {
            var caret = CaretAfter("    Console.");
            var completionState = new CompletionState("WriteLine", new SnapshotSpan(caret, 0), false, null);

            // Empty text is rejected whether or not IntelliSense state is given.
            Assert.Null(EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, null, Completion("")));
            // With an IntelliSense item pending, "WriteLine(x);" starts with an identifier and is
            // rejected, while "(x);" passes. Without that state, the identifier start is allowed.
            Assert.Null(EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, completionState, Completion("WriteLine(x);")));
            Assert.NotNull(EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, completionState, Completion("(x);")));
            Assert.NotNull(EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, null, Completion("WriteLine(x);")));
        }

        [Fact]
        public void OpeningBraceAlreadyBeforeTheCaretIsBlanked()
        {
            var caret = CaretAfter("if (x)\n{\n    ");

            var result = EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, null, Completion("{\n    y();"));

            // The line before the caret already holds the opening brace, so the completion's "{"
            // line is blanked and then trimmed, leaving the indented statement.
            Assert.Equal("    y();", result.Text);
        }

        [Fact]
        public void ClosingBracesAfterTheCaretAreBlankedNoMoreThanAreUnbalanced()
        {
            var caret = CaretAfter("void M()\n{\n    ", "\n}\n}");

            // "if (a) {\n}\n}" has two closing braces against one opening, so only its extra "}"
            // is blanked. The balanced text keeps both of its lines.
            var oneUnbalanced = EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, null, Completion("if (a) {\n}\n}"));
            var balanced = EvviraCompletionUtilities.TruncateAndValidateCompletion(caret, null, Completion("if (a) {\n}"));

            // Kept lines are rejoined with Environment.NewLine, so the expected text follows the
            // platform's line break.
            Assert.Equal("if (a) {" + Environment.NewLine + "}", oneUnbalanced.Text);
            Assert.Equal("if (a) {" + Environment.NewLine + "}", balanced.Text);
        }

        [Fact]
        public void BlankLinesAroundTheTextAreTrimmed()
        {
            var result = EvviraCompletionUtilities.TruncateAndValidateCompletion(CaretAfter("x"), null, Completion("\n  \n    y();\n\n"));

            // Only whole blank lines at either end go; the indentation of the first kept line
            // survives.
            Assert.Equal("    y();", result.Text);
        }

        [Fact]
        public void CompletionsEqualAfterTruncationAreKeptOnce()
        {
            var first = Completion("y();");
            var filtered = EvviraCompletionsHandler.FilterCompletions(CaretAfter("x"), null, new[] { first, Completion("y();\n\n"), Completion(""), Completion("z();") });

            // "y();\n\n" trims to "y();" and is dropped as a repeat, and the empty completion is
            // dropped too. The first of the equal pair is the one kept, as its Uuid shows.
            Assert.Equal(new[] { "y();", "z();" }, new[] { filtered[0].Text, filtered[1].Text });
            Assert.Equal(first.Uuid, filtered[0].Uuid);
        }

        [Fact]
        public void TextMatchIgnoresSpacesAndTabsOnly()
        {
            // In these cases a match holds when the second text, without spaces and tabs, begins
            // the first: "intx=1;" begins "intx=1;//c". A newline is not ignored, and a longer
            // second text fails.
            Assert.True(EvviraCompletionUtilities.TextMatchIgnoringSpecificCharacters("int x = 1; // c", "int\tx=1;"));
            Assert.False(EvviraCompletionUtilities.TextMatchIgnoringSpecificCharacters("a\nb", "ab"));
            Assert.False(EvviraCompletionUtilities.TextMatchIgnoringSpecificCharacters("int", "int x"));
        }

        [Fact]
        public void LineStartLineEndAndBeforeClosingParenthesisArePredictionPositions()
        {
            var snapshot = new TextModel("foo();\nbar(").Current;

            Assert.True(EvviraCompletionUtilities.IsValidPredictionPosition(new SnapshotPoint(snapshot, 0)));
            Assert.True(EvviraCompletionUtilities.IsValidPredictionPosition(new SnapshotPoint(snapshot, 6)));
            // Offset 0 is a line start, offset 6 is the end of "foo();", and offset 4 sits just
            // before its ")".
            Assert.True(EvviraCompletionUtilities.IsValidPredictionPosition(new SnapshotPoint(snapshot, 4)));
        }
    }
}
