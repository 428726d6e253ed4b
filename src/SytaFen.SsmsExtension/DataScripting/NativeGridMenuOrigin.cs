/*
 * Works out which result grid an SSMS native context menu belongs to and records the outcome in
 * Source, Path, Rejection and Recognized. Discover turns the window handles into WinForms controls
 * and passes Resolve one delegate that recognizes the results tab control and another that adapts
 * a control to a grid source. Resolve first tries the control the message came from, then falls
 * back to the active control in the results host's selected tab.
 */
using System.Windows.Forms;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>Resolves SSMS's transient native menu to the message-source grid when supported.</summary>
    internal sealed class NativeGridMenuOrigin
    {
        internal IResultGridSource Source { get; private set; }
        internal string Path { get; private set; } = "none";
        /// <summary>
        /// A fresh result is unrecognized with this rejection, which is what a missing, disposed or
        /// non-results receiver gets back.
        /// </summary>
        internal string Rejection { get; private set; } = "unsupported-menu-owner";
        internal bool Recognized { get; private set; }

        internal static NativeGridMenuOrigin Discover(System.IntPtr receiver, System.IntPtr origin)
        {
            return Resolve(Control.FromChildHandle(receiver),
                origin == System.IntPtr.Zero ? null : Control.FromChildHandle(origin),
                control => ResultGridAdapter.IsSsmsControl(control, "DisplaySqlResultsTabControl"),
                control => control == null || !control.IsHandleCreated ?
                    null : ResultGridAdapter.FromWindow(control.Handle));
        }

        internal static NativeGridMenuOrigin Resolve(Control receiver, Control origin,
            System.Func<Control, bool> isResultsHost, System.Func<Control, IResultGridSource> adapt)
        {
            NativeGridMenuOrigin result = new NativeGridMenuOrigin();
            if (receiver == null || receiver.IsDisposed) return result;

            if (Within(origin, receiver))
            {
                IResultGridSource source = adapt(origin);
                if (source != null)
                {
                    result.Source = source; result.Recognized = true;
                    result.Path = "native-message-source";
                    result.Rejection = "none";
                    return result;
                }
            }

            if (!isResultsHost(receiver)) return result;
            // From here the receiver is a results host, so a failure reports
            // invocation-grid-unavailable instead.
            result.Recognized = true;
            result.Rejection = "invocation-grid-unavailable";
            TabPage selected = (receiver as TabControl)?.SelectedTab;
            Control candidate = receiver.GetContainerControl()?.ActiveControl;
            // The fallback needs a selected tab with the active control inside it; a receiver that
            // is not a TabControl has no selected tab.
            if (selected == null || !Within(candidate, selected)) return result;
            result.Source = adapt(candidate);
            if (result.Source != null) { result.Path = "native-results-container"; result.Rejection = "none"; }
            return result;
        }

        internal static bool Within(Control child, Control ancestor)
        {
            // Walks at most 32 parents, and a more distant ancestor counts as not found.
            for (int i = 0; child != null && i < 32; i++, child = child.Parent) if (child == ancestor) return true;
            return false;
        }
    }
}
