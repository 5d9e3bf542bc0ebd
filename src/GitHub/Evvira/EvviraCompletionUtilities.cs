/*
 * Decides whether an inline completion may be shown at the caret, and in what form.
 * TruncateAndValidateCompletion rejects empty completions and, while a completion state exists,
 * any that start with an identifier character. It then blanks braces that would collide with
 * braces around the caret, trims blank edge lines, and rejects results whose lines already follow
 * the caret in the buffer. IsValidPredictionPosition separately checks whether the text after the
 * caret allows a prediction. All helpers read the ITextSnapshot and never change the buffer.
 */
using static GitHub.Evvira.Diagnostics;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GitHub.Evvira
{
    internal class EvviraCompletionUtilities
    {
        /// <summary>
        /// Carriage return, line feed, next line, line separator and paragraph separator; these
        /// split completion text into lines and are counted by LineBreakLength.
        /// </summary>
        public static readonly char[] LineBreakCharacters = new char[] { '\r', '\n', '\u0085', '\u2028', '\u2029' };
        /// <summary>
        /// Only these characters, including space, may follow the caret mid-line; see
        /// ValidMiddleOfLinePredictionPosition.
        /// </summary>
        private const string _validMiddleOfLineCursorFollowingCharacters = " )}]>;{(\"'";

        public static Completion TruncateAndValidateCompletion(SnapshotPoint caretPosition, CompletionState completionState, Completion completion)
        {
            // An empty display text or an empty insert text is dropped outright.
            if (completion.DisplayText.Length == 0 || completion.Text.Length == 0)
            {
                return null;
            }

            // Don't show replacement part of completion.
            if (completionState != null && IsIdentifier(completion.DisplayText[0]))
            {
                return null;
            }

            // Braces are sanitized before the duplicate check, so the comparison below sees the
            // rewritten text.
            var completionWithoutSmartBraces = RemoveExtraBracesFromCompletion(completion, caretPosition);

            // Filter duplicates.
            if (IsCompletionDuplicateToNextBlock(caretPosition, completionWithoutSmartBraces))
            {
                return null;
            }

            return completionWithoutSmartBraces;
        }

        private static bool IsIdentifier(char c)
        {
            return char.IsLetterOrDigit(c) || c.Equals('_');
        }

        public static bool IsCompletionDuplicateToNextBlock(SnapshotPoint caretPosition, Completion completion)
        {
            var snapshot = caretPosition.Snapshot;
            var caretLine = caretPosition.GetContainingLine();
            // Empty entries are removed, so a completion reduced to only line breaks yields no
            // lines and is reported as a duplicate.
            var isInSnapshot = CompletionIsInSnapshot(snapshot, caretLine.LineNumber, SplitIntoLines(completion.Text));

            if (isInSnapshot)
            {
                Reporting.ReportVerboseStatus(() => "Completion is a duplicate to existing code hence filtered out. \n " + completion.Text);
            }

            return isInSnapshot;
        }

        private static bool CompletionIsInSnapshot(ITextSnapshot snapshot, int lineNumber, IEnumerable<string> completionLineSplit)
        {
            // -1 is the failure signal from NextLineNumberContainingText; an exhausted list means
            // every line has matched.
            if (lineNumber == -1) { return false; }
            if (!completionLineSplit.Any()) { return true; }

            return CompletionIsInSnapshot(
                snapshot,
                NextLineNumberContainingText(snapshot, lineNumber, completionLineSplit.First()),
                completionLineSplit.Skip(1));
        }

        private static List<string> SplitIntoLines(string text)
        {
            return text.Split(LineBreakCharacters, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Counts at most two consecutive break characters starting at offset: "a\r\nb" at offset 1
        /// gives 2, "a\n\nb" also gives 2, and an offset at or past the end gives 0.
        /// </summary>
        internal static int LineBreakLength(string text, int offset)
        {
            return text.Skip(offset).TakeWhile((c, i) => i < 2 && LineBreakCharacters.Contains(c)).Count();
        }

        private static int NextLineNumberContainingText(
            ITextSnapshot snapshot,
            int lineNumber,
            string text)
        {
            // Only the first non-blank line after lineNumber is tested; a mismatch there ends the
            // search rather than moving on to later lines.
            var textLine = snapshot.Lines.Skip(lineNumber + 1).Where(DoesntContainOnlyWhiteSpace).FirstOrDefault();
            return textLine != null && TextMatchIgnoringSpecificCharacters(textLine.GetText(), text) ? textLine.LineNumber : -1;
        }

        private static readonly char[] charsToIgnore = new[] { ' ', '\t' };

        private static bool ContainsOnlyWhiteSpace(string line)
        {
            return line.All(char.IsWhiteSpace);
        }

        private static bool DoesntContainOnlyWhiteSpace(string text)
        {
            return !ContainsOnlyWhiteSpace(text);
        }

        private static bool DoesntContainOnlyWhiteSpace(ITextSnapshotLine line)
        {
            return !ContainsOnlyWhiteSpace(line.GetText());
        }

        /// <summary>
        /// Compares with spaces and tabs removed and succeeds when the text is a prefix of the
        /// line: "  foo(a, b);" against "foo(a,b)" is true. An empty text always matches, and other
        /// whitespace such as '\r' is compared as-is.
        /// </summary>
        public static bool TextMatchIgnoringSpecificCharacters(string line, string text)
        {
            var lineEnumerator = line.Where(c => !charsToIgnore.Contains(c)).GetEnumerator();
            var completionEnumerator = text.Where(c => !charsToIgnore.Contains(c)).GetEnumerator();

            while (completionEnumerator.MoveNext()) // over the whole completion
            {
                if (!lineEnumerator.MoveNext()) { return false; }
                if (!object.Equals(lineEnumerator.Current, completionEnumerator.Current)) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Opening braces are handled first, then closing braces, then blank edge lines; the new
        /// Completion keeps the original Range, DisplayText, Position and Uuid.
        /// </summary>
        public static Completion RemoveExtraBracesFromCompletion(Completion completion, SnapshotPoint cursor)
        {
            var completionTextStringBuilder = new StringBuilder(completion.Text);

            completionTextStringBuilder = SanitizeOpeningBraces(completionTextStringBuilder, cursor);
            completionTextStringBuilder = SanitizeClosingBraces(completionTextStringBuilder, cursor);

            var completionTextWithoutEmptyLines = TrimStartEndEmptyLines(completionTextStringBuilder.ToString());

            return new Completion(completionTextWithoutEmptyLines, completion.Range, completion.DisplayText, completion.Position, completion.Uuid);
        }

        private static StringBuilder SanitizeClosingBraces(StringBuilder completionTextStringBuilder, SnapshotPoint cursor)
        {
            // This is the count of '}' minus the count of '{'; zero or a negative count leaves the
            // text unchanged.
            var unbalancedClosingBraces = GetNumberOfUnbalancedClosingBraces(completionTextStringBuilder);
            if (unbalancedClosingBraces > 0)
            {
                var consecutiveClosingBracesAfterCursor = GetNumberOfConsecutiveClosingBracesAfterCursor(cursor);
                if (consecutiveClosingBracesAfterCursor > 0)
                {
                    // Replace consecutive closing braces at the end of a completion (with at most as many as following the cursor, and at most as many as are unbalanced)
                    // to just " ", so that it doesn't clash with the original closing braces already existing in the source after the cursor.
                    var bracesIndices = GetIndicesOfConsecutiveClosingBracesInCompletionText(completionTextStringBuilder);
                    // Example: for "x();\n}\n}" the text has 2 unbalanced closing braces; with
                    // "\n}" after the cursor there is 1, so only the final '}' is blanked.
                    var takeNum = Math.Min(Math.Min(consecutiveClosingBracesAfterCursor, unbalancedClosingBraces), bracesIndices.Count);
                    bracesIndices.Take(takeNum).ToList().ForEach(i => completionTextStringBuilder[i] = ' ');
                }
            }

            return completionTextStringBuilder;
        }

        private static StringBuilder SanitizeOpeningBraces(StringBuilder completionTextStringBuilder, SnapshotPoint cursor)
        {
            // Only applies when the last non-whitespace character before the cursor is '{'.
            if (IsCharBeforeCursorAnOpenBrace(cursor))
            {
                var indexOfFirstNonWhitespaceCharacter = GetIndexOfFirstNonWhitespaceCharacter(completionTextStringBuilder);
                if (indexOfFirstNonWhitespaceCharacter >= 0 && completionTextStringBuilder[indexOfFirstNonWhitespaceCharacter] == '{')
                {
                    // Just replace first open { brace with a space so that it doesn't clash with the opening brace already present
                    completionTextStringBuilder[indexOfFirstNonWhitespaceCharacter] = ' ';
                }
            }

            return completionTextStringBuilder;
        }

        public static bool IsCharBeforeCursorAnOpenBrace(SnapshotPoint cursor)
        {
            // Reads everything from the buffer start up to the cursor. FirstOrDefault yields '\0'
            // when that text is empty or all whitespace, so the result is then false.
            var reversedTextBeforeCursor = cursor.Snapshot.GetText(0, cursor.Position).Reverse();
            var firstCharBeforeCursor = reversedTextBeforeCursor.FirstOrDefault(c => !char.IsWhiteSpace(c));

            return firstCharBeforeCursor == '{';
        }

        public static int GetIndexOfFirstNonWhitespaceCharacter(StringBuilder text)
        {
            var firstNonWhiteSpaceCharacterIndex = text.ToString().TakeWhile(char.IsWhiteSpace).Count();

            // Returns -1 for empty or all-whitespace text, which the caller checks before
            // indexing.
            return firstNonWhiteSpaceCharacterIndex == text.Length ? -1 : firstNonWhiteSpaceCharacterIndex;
        }

        private static int GetNumberOfConsecutiveClosingBracesAfterCursor(SnapshotPoint cursor)
        {
            // Whitespace, including line breaks, is skipped, so braces on later lines count: "
            // }\n}" gives 2. Counting stops at the first other character.
            var textAfterCurrent = Enumerable.Range(cursor.Position, cursor.Snapshot.Length - cursor.Position).Select(i => cursor.Snapshot[i]);
            return textAfterCurrent.TakeWhile(c => char.IsWhiteSpace(c) || c == '}').Where(c => c == '}').Count();
        }

        private static List<int> GetIndicesOfConsecutiveClosingBracesInCompletionText(StringBuilder completionText)
        {
            // Returns the indices of the trailing run of '}', ignoring whitespace between them,
            // ordered from the last brace backward so Take blanks the outermost ones first.
            return completionText.ToString().Select((c, i) => new { c, i })
                .Where(x => !char.IsWhiteSpace(x.c))
                .Reverse()
                .TakeWhile(x => x.c == '}')
                .Select(x => x.i)
                .ToList();
        }

        private static int GetNumberOfUnbalancedClosingBraces(StringBuilder completionText)
        {
            // Counts every brace character in the text, wherever it appears.
            return completionText.ToString().Where(c => c == '}').Count() - completionText.ToString().Where(c => c == '{').Count();
        }

        private static string TrimStartEndEmptyLines(string text)
        {
            // Text that is empty or only whitespace becomes the empty string.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // The split also drops empty interior lines and joins the rest with
            // Environment.NewLine; lines holding only spaces are kept unless they sit at either
            // edge.
            var lines = SplitIntoLines(text);

            var firstNonEmptyLineIndex = lines.FindIndex(DoesntContainOnlyWhiteSpace);
            var lastNonEmptyLineIndex = lines.FindLastIndex(DoesntContainOnlyWhiteSpace);

            // Example: lines ["  ", "a", "", "b", " "] split to ["  ", "a", "b", " "], and indices
            // 1 to 2 keep "a" and "b".
            var nonEmptyLines = lines.Skip(firstNonEmptyLineIndex).Take(lastNonEmptyLineIndex - firstNonEmptyLineIndex + 1);
            return string.Join(Environment.NewLine, nonEmptyLines);
        }

        public static bool IsValidPredictionPosition(SnapshotPoint caretPosition)
        {
            var caretLine = caretPosition.GetContainingLine();

            // A caret at the start or at the end of its line is always a valid position.
            if (caretPosition.Position == caretLine.Start || caretPosition.Position == caretLine.End)
            {
                return true;
            }

            bool result;

            // This is the line text from the caret to the end of the line, without the line break.
            var textAfterCaret = caretLine.GetText().Substring(caretPosition.Position - caretLine.Start);
            result = ValidMiddleOfLinePredictionPosition(textAfterCaret);

            if (!result)
            {
                Reporting.ReportVerboseStatus(() => "Aborting - Not a valid prediction position.");
            }

            return result;
        }

        private static bool ValidMiddleOfLinePredictionPosition(string fromCaretToEndOfLine)
        {
            var text = fromCaretToEndOfLine.Where(c => _validMiddleOfLineCursorFollowingCharacters.Contains(c)); // keep only spaces and valid characters
            var numSingleQuotes = text.Count(c => c == '\''); // as these are ambiguous, we need to count them to see whether it's probable we are in a string
            var numDoubleQuotes = text.Count(c => c == '"');

            // The position is valid only when every following character is allowed, with at most
            // one single quote and at most one double quote. ") ;" passes, while "x)" and "\"\""
            // fail.
            var result = text.Count() == fromCaretToEndOfLine.Length &&
                         numSingleQuotes <= 1 && !(numDoubleQuotes > 1); // allow one dangling single quote, but not more

            return result;
        }
    }
}
