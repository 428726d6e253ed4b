/*
 * Immutable record of one parser diagnostic: number, character offset, line, column and message,
 * and the message is the only value the constructor rejects when null.
 */
using System;

namespace SytaFen.Core.Parsing
{
    public sealed class SqlParseDiagnostic
    {
        public SqlParseDiagnostic(
            int number,
            int offset,
            int line,
            int column,
            string message)
        {
            Number = number;
            Offset = offset;
            Line = line;
            Column = column;
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }

        public int Number { get; }

        public int Offset { get; }

        public int Line { get; }

        public int Column { get; }

        public string Message { get; }
    }
}
