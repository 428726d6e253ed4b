/*
 * Declares the contracts the object picker works against: a dialog service that shows either a
 * search picker or a reference list, a clipboard, and a host for editor command filters. It also
 * declares the enums that describe picker actions, execution outcomes, keyboard focus, input and
 * open triggers. Both dialog kinds receive a delegate that opens a definition and reports a
 * navigation outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Called to open the chosen target; the token lets the caller abandon the open.
    /// </summary>
    internal delegate Task<ObjectNavigationOutcome> ObjectPickerOpenDefinitionAsync(
        ObjectDefinitionTarget target,
        CancellationToken cancellationToken);

    internal interface IObjectPickerDialogService
    {
        /// <summary>
        /// The search function is called with the current query text each time it changes.
        /// </summary>
        void ShowObjectSearch(
            Func<string, ObjectSearchResult> search,
            ObjectPickerOpenDefinitionAsync openDefinition,
            IVsTextView sourceTextView);

        void ShowReferences(
            string targetDisplayName,
            IReadOnlyList<MetadataObjectReference> references,
            ObjectPickerOpenDefinitionAsync openDefinition,
            IVsTextView sourceTextView);
    }

    internal interface IObjectPickerClipboard
    {
        void SetText(string text);
    }

    internal interface IObjectPickerCommandFilterHost
    {
        /// <summary>
        /// Returns an HRESULT. The host hands back the next target in the chain, to which the
        /// filter forwards commands it does not claim.
        /// </summary>
        int AddCommandFilter(IOleCommandTarget commandFilter, out IOleCommandTarget nextCommandTarget);

        int RemoveCommandFilter(IOleCommandTarget commandFilter);
    }

    internal enum ObjectPickerAction
    {
        None,
        OpenDefinition,
        CopyFullName,
        CopyName,
        Cancel
    }

    /// <summary>
    /// The picker window closes on CloseWindow, shows a message on ClipboardUnavailable, and
    /// otherwise leaves itself as it is.
    /// </summary>
    internal enum ObjectPickerExecutionOutcome
    {
        NoSelection,
        Busy,
        CloseWindow,
        KeepWindowOpen,
        ClipboardUnavailable
    }

    internal enum ObjectPickerFocusContext
    {
        SearchBox,
        ResultList,
        NoFocusedChild
    }

    internal enum ObjectPickerInput
    {
        Up,
        Down,
        Enter,
        DoubleClick,
        Escape
    }

    internal enum ObjectPickerOpenTrigger
    {
        KeyboardActivation,
        PointerDoubleClick,
        HotkeyFallback
    }
}
