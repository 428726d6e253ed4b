/*
 * Exported as a composition part, it is called for each new document-role view with text content.
 * It initializes the SQL detector with the imported adapters service, then hands the view to the
 * shared registration, which ignores buffers that are not SQL.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class SsmsSessionRecoveryViewListener : IWpfTextViewCreationListener
    {
        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; set; }

        [Import]
        internal Microsoft.VisualStudio.Text.ITextDocumentFactoryService TextDocumentFactoryService { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            if (textView == null)
            {
                throw new ArgumentNullException(nameof(textView));
            }
            // The detector is set up before registration, because registration calls it to decide
            // whether the buffer is SQL.
            SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
            SsmsSessionRecoveryViewRegistration.Shared.RegisterNormal(textView, TextDocumentFactoryService);
        }
    }
}
