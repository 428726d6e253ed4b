/*
 * Supplies a completion source that offers nothing. A single shared instance opts out in
 * InitializeCompletion, and its other methods return already-completed tasks holding an empty
 * context or a null description.
 */
namespace SytaFen.SsmsExtension;

using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;

internal sealed class DisabledCompletionSource : IAsyncCompletionSource
{
    internal static readonly DisabledCompletionSource Instance = new();

    private DisabledCompletionSource()
    {
    }

    public CompletionStartData InitializeCompletion(
        CompletionTrigger trigger,
        SnapshotPoint triggerLocation,
        CancellationToken token)
    {
        // Opting out at initialization tells the editor this source takes no part in the
        // completion session.
        return CompletionStartData.DoesNotParticipateInCompletion;
    }

    public Task<CompletionContext> GetCompletionContextAsync(
        IAsyncCompletionSession session,
        CompletionTrigger trigger,
        SnapshotPoint triggerLocation,
        SnapshotSpan applicableToSpan,
        CancellationToken token)
    {
        return Task.FromResult(CompletionContext.Empty);
    }

    public Task<object> GetDescriptionAsync(
        IAsyncCompletionSession session,
        CompletionItem item,
        CancellationToken token)
    {
        return Task.FromResult<object>(null);
    }
}
