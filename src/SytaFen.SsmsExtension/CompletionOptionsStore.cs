/*
 * Holds process-wide completion options, starting at CompletionOptions.Default; Update publishes a
 * replacement atomically and rejects null, and Current reads the latest published value.
 */
using System;
using System.Threading;
using SytaFen.Core.Completion;

namespace SytaFen.SsmsExtension
{
    internal static class CompletionOptionsStore
    {
        private static CompletionOptions current = CompletionOptions.Default;

        internal static CompletionOptions Current => Volatile.Read(ref current);

        internal static void Update(CompletionOptions options)
        {
            Interlocked.Exchange(ref current, options ?? throw new ArgumentNullException(nameof(options)));
        }
    }
}
