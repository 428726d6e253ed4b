/*
 * Declares one TryBegin call that takes a buffer, a source snapshot, a caret position, a
 * connection request and an alter suggestion, and returns a bool.
 */
using Microsoft.VisualStudio.Text;
using SytaFen.Core.Alteration;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension
{
    internal interface IAlterAssistantCommitCoordinator
    {
        bool TryBegin(
            ITextBuffer buffer,
            ITextSnapshot sourceSnapshot,
            int caretPosition,
            MetadataConnectionRequest request,
            AlterAssistantSuggestion suggestion);
    }
}
