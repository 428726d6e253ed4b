/*
 * Carries a formatter outcome: the text, statement and batch counts, a failure stage, and a map
 * from original token spans to formatted spans. MapPosition uses that map to move an offset, such
 * as a caret, into the formatted text.
 */
using System;
using System.Collections.Generic;

namespace SytaFen.Core.Formatting
{
    public sealed class SqlFormatResult
    {
        public SqlFormatResult(
            bool succeeded,
            string text,
            bool changed,
            int statementCount,
            int batchCount,
            string failureStage,
            IReadOnlyList<SqlPositionMapEntry> positionMap)
        {
            Succeeded = succeeded;
            // Text and map are required, though either may be empty.
            Text = text ?? throw new ArgumentNullException("text");
            Changed = changed;
            StatementCount = statementCount;
            BatchCount = batchCount;
            FailureStage = failureStage;
            PositionMap = positionMap ?? throw new ArgumentNullException("positionMap");
        }

        public bool Succeeded { get; }
        public string Text { get; }
        public bool Changed { get; }
        public int StatementCount { get; }
        public int BatchCount { get; }
        public string FailureStage { get; }
        public IReadOnlyList<SqlPositionMapEntry> PositionMap { get; }

        /// <summary>
        /// Maps an offset in the original text to the formatted text: inside a token it keeps
        /// its offset in that token; between tokens it follows the end of the preceding token.
        /// </summary>
        public int MapPosition(int originalPosition)
        {
            // Entries are read in ascending OriginalStart order. The loop stops at the first entry
            // after the position and keeps the result from the last entry at or before it, and a
            // position before every entry maps to 0. With entry (10, 5, 12, 6), position 13 gives
            // 12 + 3 = 15, and position 20 clamps its offset to 5 and gives 17.
            int mapped = 0;
            foreach (SqlPositionMapEntry entry in PositionMap)
            {
                if (originalPosition < entry.OriginalStart)
                {
                    break;
                }

                // The offset is clamped to the original token length and then to the formatted
                // length, so a shortened token never maps past its end.
                int offset = Math.Min(originalPosition - entry.OriginalStart, entry.OriginalLength);
                mapped = entry.FormattedStart + Math.Min(offset, entry.FormattedLength);
            }

            // The result never exceeds the formatted text length.
            return Math.Min(mapped, Text.Length);
        }
    }

    public sealed class SqlPositionMapEntry
    {
        public SqlPositionMapEntry(int originalStart, int originalLength, int formattedStart, int formattedLength)
        {
            OriginalStart = originalStart;
            OriginalLength = originalLength;
            FormattedStart = formattedStart;
            FormattedLength = formattedLength;
        }

        public int OriginalStart { get; }
        public int OriginalLength { get; }
        public int FormattedStart { get; }
        public int FormattedLength { get; }
    }
}
