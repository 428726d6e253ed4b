using System;
using Microsoft.VisualStudio.Text.Editor;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Gives each SQL text view a stable tab id for its metadata context.
    /// </summary>
    internal static class SsmsTextViewMetadataContext
    {
        /// <summary>
        /// Stored in the view's property bag under this type, so a view keeps one 32-hex-digit id
        /// for its whole lifetime.
        /// </summary>
        internal static string GetTabId(ITextView textView) =>
            textView.Properties.GetOrCreateSingletonProperty(
                typeof(SsmsTextViewMetadataContext),
                () => Guid.NewGuid().ToString("N"));
    }
}
