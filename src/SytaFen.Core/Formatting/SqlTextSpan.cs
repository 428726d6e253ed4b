/*
 * A start offset and length in text. End is exclusive: (3, 4) ends at 7.
 */
namespace SytaFen.Core.Formatting
{
    public readonly struct SqlTextSpan
    {
        public SqlTextSpan(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        public int End { get { return Start + Length; } }
    }
}
