/*
 * Hands Win32 activation from a WPF owner window to its enabled owned popup just before the owner
 * closes. BeforeClose acts only when the owner has a handle and is the calling thread's active
 * window, and the popup is visible, enabled, not minimized and on the owner's thread; otherwise it
 * does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>Win32 activation guard used before an owner window closes.</summary>
    internal static class GeneratorOwnerActivation
    {
        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr handle, uint command);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr handle);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(
            IntPtr handle, out uint process);
        [DllImport("user32.dll")] private static extern IntPtr SetActiveWindow(IntPtr handle);

        /// <summary>
        /// Activates the owner's enabled owned popup, when it runs on the owner's thread,
        /// immediately before the owner closes.
        /// </summary>
        internal static void BeforeClose(Window window)
        {
            IntPtr owner = new WindowInteropHelper(window).Handle;
            // A zero handle means the window has no HWND, and an owner that is not active has
            // nothing to hand over.
            if (owner == IntPtr.Zero || GetActiveWindow() != owner) return;
            IntPtr child = GetWindow(owner, 6); // GW_ENABLEDPOPUP
            if (child == IntPtr.Zero || !IsWindowVisible(child) || !IsWindowEnabled(child) || IsIconic(child)) return;
            uint process;
            // Only thread ids are compared; the process id output is discarded.
            if (GetWindowThreadProcessId(owner, out process) != GetWindowThreadProcessId(child, out process)) return;
            SetActiveWindow(child);
        }
    }
}
