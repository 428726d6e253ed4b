/*
 * Attaches one `SqlLanguageEditor` to each WPF document view whose buffer the detector reports as
 * SQL. The editor is stored in the view properties, where the language command filter's lambda
 * finds it at call time. The optional brokers are passed through unchanged and may be null.
 */
namespace SytaFen.SsmsExtension.Language;

using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using ComponentModel = System.ComponentModel;

/// <summary>
/// Attaches the SytaFen hover/completion-authority adapter to SSMS query buffers. Registered
/// under the base "text" content type; <see cref="SqlEditorDetector.IsSqlBuffer"/> still gates
/// to the owned SQL content types only.
/// </summary>
[Export(typeof(IWpfTextViewCreationListener))]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
internal sealed class SqlLanguageEditorListener : IWpfTextViewCreationListener
{
    [Import]
    internal IVsEditorAdaptersFactoryService? Adapters { get; set; }

    /// <summary>
    /// With `AllowDefault`, this stays null when nothing exports the broker; the null is handed on
    /// to the editor.
    /// </summary>
    [Import(AllowDefault = true)]
    internal ISignatureHelpBroker? Signatures { get; set; }

    [Import(AllowDefault = true)]
    internal IAsyncQuickInfoBroker? QuickInfo { get; set; }

    [Import(AllowDefault = true)]
    internal Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionBroker? Completion { get; set; }

    [Import]
    internal ITextUndoHistoryRegistry? UndoHistory { get; set; }

    public void TextViewCreated(IWpfTextView view)
    {
        // View properties are read and written only on the UI thread.
        ThreadHelper.ThrowIfNotOnUIThread();
        SqlEditorDetector.Initialize(Adapters);
        if (!SqlEditorDetector.IsSqlBuffer(view.TextBuffer))
        {
            return;
        }

        try
        {
            // The singleton property is keyed by the editor type, so a repeated callback for the
            // same view reuses the existing editor.
            view.Properties.GetOrCreateSingletonProperty(
                () => new SqlLanguageEditor(view, Signatures, QuickInfo, Completion, UndoHistory));
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed, so the view opens without the language editor.
            ExtensionLog.Record("language-editor-attach", exception);
        }
    }
}
