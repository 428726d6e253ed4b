using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.Core.Parsing
{
    /// <summary>
    /// Awaitable delay that honours a cancellation token, taken as a dependency rather than called
    /// directly.
    /// </summary>
    public interface IAsyncDelay
    {
        Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    }
}
