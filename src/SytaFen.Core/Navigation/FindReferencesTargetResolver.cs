/*
 * Resolves the definition at a caret by probing the character after the caret, then the one before
 * it, so a caret at either edge of a name still resolves.
 */
using System;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.Navigation
{
    public sealed class FindReferencesTargetResolver
    {
        private readonly ObjectDefinitionResolver resolver;

        public FindReferencesTargetResolver(ObjectDefinitionResolver resolver = null)
        {
            this.resolver = resolver ?? new ObjectDefinitionResolver();
        }

        public ObjectDefinitionResolution ResolveAtCaret(
            int caretPosition,
            int documentLength,
            SqlObjectReferenceMap referenceMap,
            MetadataSnapshot snapshot,
            EditorContextStamp expectedContext)
        {
            if (documentLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(documentLength));
            }

            if (caretPosition < 0 || caretPosition > documentLength)
            {
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            }

            // Clamps to the last character: a caret at the end of a 10-character document probes
            // 9, and an empty document probes 0.
            var forwardPosition = documentLength == 0
                ? 0
                : Math.Min(caretPosition, documentLength - 1);
            var resolution = resolver.Resolve(forwardPosition, referenceMap, snapshot, expectedContext);
            // The retry at caret - 1 is skipped after a success, at caret 0, or when the clamp
            // already probed caret - 1.
            if (resolution.IsResolved || caretPosition == 0 || forwardPosition == caretPosition - 1)
            {
                return resolution;
            }

            return resolver.Resolve(caretPosition - 1, referenceMap, snapshot, expectedContext);
        }
    }
}
