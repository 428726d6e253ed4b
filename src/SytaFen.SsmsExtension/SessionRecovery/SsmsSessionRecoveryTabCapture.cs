/*
 * Holds one open tab's snapshot while it is gathered on the UI thread. ToState copies these
 * mutable fields into a state object and tags each tab with the kind "Sql".
 */
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SsmsSessionRecoveryTabCapture
    {
        internal string RecoveryTabId { get; set; }

        internal int TabOrder { get; set; }

        internal string SqlText { get; set; }

        internal bool IsFileBacked { get; set; }

        internal string FilePath { get; set; }

        internal bool IsDirty { get; set; }

        /// <summary>
        /// The document writer later reads these as character offsets into the text and clamps them
        /// to the buffer length.
        /// </summary>
        internal int CaretPosition { get; set; }

        internal int SelectionStart { get; set; }

        internal int SelectionLength { get; set; }

        internal string ServerName { get; set; }

        internal string DatabaseName { get; set; }

        internal bool HasDocumentName { get; set; }

        internal bool HasMoniker { get; set; }

        internal SessionRecoveryMonikerClass MonikerClass { get; set; }

        /// <summary>
        /// The constructor arguments are positional, so this order must match the state type's
        /// parameter order.
        /// </summary>
        internal SessionRecoveryTabState ToState()
        {
            return new SessionRecoveryTabState(
                RecoveryTabId,
                TabOrder,
                "Sql",
                SqlText,
                IsFileBacked,
                FilePath,
                IsDirty,
                CaretPosition,
                SelectionStart,
                SelectionLength,
                ServerName,
                DatabaseName,
                HasDocumentName,
                HasMoniker,
                MonikerClass);
        }
    }
}
