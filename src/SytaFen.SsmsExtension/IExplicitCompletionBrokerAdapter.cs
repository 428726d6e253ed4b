/*
 * Declares TryReenter for a view location and returns a trigger result. The contextCurrent
 * callback is optional and defaults to null.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace SytaFen.SsmsExtension
{
    internal interface IExplicitCompletionBrokerAdapter
    {
        NativeCompletionTriggerResult TryReenter(ITextView view, SnapshotPoint location, Func<bool> contextCurrent = null);
    }
}
