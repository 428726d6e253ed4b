/*
 * Declares one method that runs a function and returns its result as a task, taking a cancellation
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.SsmsExtension
{
    internal interface IUiThreadOperationExecutor
    {
        Task<T> RunAsync<T>(Func<T> operation, CancellationToken cancellationToken);
    }
}
