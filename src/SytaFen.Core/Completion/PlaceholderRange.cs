/*
 * Immutable non-negative text span whose End always fits in an int; With returns a new span
 * through the same constructor checks.
 */
using System;

namespace SytaFen.Core.Completion
{
    public sealed class PlaceholderRange
    {
        public PlaceholderRange(int start, int length)
        {
            if (start < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // Rejects spans whose end would overflow: a start of int.MaxValue with a length of 1
            // throws here, so End can never wrap to a negative value.
            if (start > int.MaxValue - length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            this.Start = start;
            this.Length = length;
        }

        public int Start { get; }

        public int Length { get; }

        public int End => this.Start + this.Length;

        internal PlaceholderRange With(int start, int length)
        {
            return new PlaceholderRange(start, length);
        }
    }
}
