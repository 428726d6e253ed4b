/*
 * Default IAsyncDelay, one shared instance that forwards to Task.Delay, which completes as
 * cancelled when the token fires.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.Core.Parsing
{
    public sealed class SystemAsyncDelay : IAsyncDelay
    {
        public static readonly SystemAsyncDelay Instance = new SystemAsyncDelay();

        private SystemAsyncDelay()
        {
        }

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            return Task.Delay(delay, cancellationToken);
        }
    }
}
