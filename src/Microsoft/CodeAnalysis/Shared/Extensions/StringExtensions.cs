namespace Microsoft.CodeAnalysis.Shared.Extensions
{
    /// <summary>
    /// Column arithmetic on a line's text, where a tab advances to the next multiple of tabSize.
    /// </summary>
    internal static class StringExtensions
    {
        /// <summary>
        /// The column where the text starts after its indentation; for "\t  x" with tab size 4
        /// that is 6. An all-blank line gives the column of its end.
        /// </summary>
        public static int GetColumnOfFirstNonWhitespaceCharacterOrEndOfLine(this string line, int tabSize)
        {
            var offset = 0;
            while (offset < line.Length && char.IsWhiteSpace(line[offset]))
            {
                offset++;
            }

            return line.GetColumnFromLineOffset(offset, tabSize);
        }

        /// <summary>
        /// The offset of the first character at or past column; the line's length when the line is
        /// shorter.
        /// </summary>
        public static int GetLineOffsetFromColumn(this string line, int column, int tabSize)
        {
            var currentColumn = 0;
            for (var offset = 0; offset < line.Length; offset++)
            {
                if (currentColumn >= column)
                {
                    return offset;
                }

                currentColumn = NextColumn(line[offset], currentColumn, tabSize);
            }

            return line.Length;
        }

        private static int GetColumnFromLineOffset(this string line, int endOffset, int tabSize)
        {
            var column = 0;
            for (var offset = 0; offset < endOffset; offset++)
            {
                column = NextColumn(line[offset], column, tabSize);
            }

            return column;
        }

        private static int NextColumn(char c, int column, int tabSize) => c == '\t' ? column + tabSize - (column % tabSize) : column + 1;
    }
}
