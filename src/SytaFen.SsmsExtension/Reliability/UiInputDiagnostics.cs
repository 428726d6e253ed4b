/*
 * Keeps counters for the diagnostics report: dialogs shown per kind, UI tasks still open, and the
 * failure count with the last failure's type name. Dialog counts and failures are guarded by one
 * lock. The open-task count is changed with interlocked operations and read with Volatile in
 * Format.
 */
namespace SytaFen.SsmsExtension.Reliability
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;

    internal enum UiDialogKind
    {
        Error,
        Notice,
        OpenFile,
        GoToObject,
        FindReferences,
        Workspace,
        Insights,
        DataScriptGenerator,
        GridProgress,
        SaveFile,
    }

    /// <summary>
    /// Counts how SytaFen's own windows and UI tasks were shown and how they
    /// ended, so that the diagnostics report can tell a dialog that never
    /// appeared from one that failed. Never records dialog content.
    /// </summary>
    internal static class UiInputDiagnostics
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<UiDialogKind, int> Shown = new Dictionary<UiDialogKind, int>();
        private static int activeTasks;
        private static int failures;
        private static string lastFailure = "none";

        internal static void ShowModal(Window window, UiDialogKind kind)
        {
            // ShowDialog goes through RunModal, so the count is taken before the window appears
            // and stays even if showing throws.
            RunModal(kind, window.ShowDialog);
        }

        internal static void ShowModeless(Window window, UiDialogKind kind)
        {
            Record(kind);
            window.Show();
        }

        internal static T RunModal<T>(UiDialogKind kind, Func<T> show)
        {
            Record(kind);
            return show();
        }

        internal static IDisposable Task(UiDialogKind kind, bool userInitiated)
        {
            Interlocked.Increment(ref activeTasks);
            // The caller disposes the returned object to end the task; only the first Dispose
            // lowers the count.
            return new UiTask();
        }

        internal static void Failure(Exception exception)
        {
            lock (Gate)
            {
                failures++;
                lastFailure = exception?.GetType().FullName ?? "unknown exception";
            }
        }

        internal static string Format()
        {
            lock (Gate)
            {
                // Kinds print as name:count joined by commas, for example Error:2,Workspace:1, or
                // as none before any dialog is shown.
                var shown = Shown.Count == 0 ? "none" : string.Join(",", Shown.Select(pair => pair.Key + ":" + pair.Value));
                return "Latest UI input: dialogs-shown=" + shown + ", ui-tasks-active=" + Volatile.Read(ref activeTasks) +
                    ", ui-failure-count=" + failures + ", ui-last-failure-type=" + lastFailure + "\r\n";
            }
        }

        private static void Record(UiDialogKind kind)
        {
            lock (Gate)
            {
                Shown.TryGetValue(kind, out var count);
                Shown[kind] = count + 1;
            }
        }

        private sealed class UiTask : IDisposable
        {
            private int disposed;

            public void Dispose()
            {
                // Exchange returns 0 only on the first call, so disposing twice does not lower
                // activeTasks twice.
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                    Interlocked.Decrement(ref activeTasks);
            }
        }
    }
}
