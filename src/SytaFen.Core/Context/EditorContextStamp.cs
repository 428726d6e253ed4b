/*
 * Immutable, value-comparable record of a tab id plus the document version, caret, connection
 * generation and activation generation stored by EditorContextRegistry. Only the registry can
 * create one, because the constructor is internal. Equals compares all five values and is what
 * TryAcceptCurrent uses. TryAcceptCaptured compares these fields itself and leaves out
 * ActivationVersion.
 */
using System;

namespace SytaFen.Core.Context
{
    /// <summary>
    /// Immutable generation stamp for detecting stale editor context.
    /// It is not cryptographic and must not be used by callers as an identity token.
    /// </summary>
    public sealed class EditorContextStamp : IEquatable<EditorContextStamp>
    {
        internal EditorContextStamp(
            string tabId,
            long documentVersion,
            int caretPosition,
            long connectionVersion,
            long activationVersion)
        {
            TabId = tabId;
            DocumentVersion = documentVersion;
            CaretPosition = caretPosition;
            ConnectionVersion = connectionVersion;
            ActivationVersion = activationVersion;
        }

        public string TabId { get; }
        public long DocumentVersion { get; }
        public int CaretPosition { get; }
        public long ConnectionVersion { get; }
        public long ActivationVersion { get; }

        public bool Equals(EditorContextStamp other)
        {
            return other != null
                && StringComparer.Ordinal.Equals(TabId, other.TabId)
                && DocumentVersion == other.DocumentVersion
                && CaretPosition == other.CaretPosition
                && ConnectionVersion == other.ConnectionVersion
                && ActivationVersion == other.ActivationVersion;
        }

        public override bool Equals(object obj) => Equals(obj as EditorContextStamp);

        /// <summary>
        /// Combines the same five values that Equals compares, wrapping on overflow. It relies on
        /// TabId being non-null, which holds for stamps built from registered tab ids.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = StringComparer.Ordinal.GetHashCode(TabId);
                hash = (hash * 397) ^ DocumentVersion.GetHashCode();
                hash = (hash * 397) ^ CaretPosition;
                hash = (hash * 397) ^ ConnectionVersion.GetHashCode();
                return (hash * 397) ^ ActivationVersion.GetHashCode();
            }
        }
    }
}
