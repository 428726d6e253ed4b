/*
 * Keeps two diagnostic facts behind one lock: a count per filter kind, raised by Installed and
 * lowered by Removed, and one text line describing the latest command route. A filter creates one
 * instance per command pass and marks it with Owned or Forwarding as it decides. It then ends with
 * Handled, Publish or Failed, and each of these overwrites the latest line and returns the result.
 * Format joins both facts for the report.
 */
namespace SytaFen.SsmsExtension.Reliability
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Microsoft.VisualStudio;

    internal enum CommandFilterKind
    {
        EditorLanguage,
    }

    /// <summary>
    /// Follows one command through a SytaFen command filter (owned, handled,
    /// forwarded or failed) and counts the filters inserted into the editor
    /// command chain, for the diagnostics report. Never records command text.
    /// </summary>
    internal sealed class CommandChainDiagnostics
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Counts are never removed, so a kind whose filters were all removed shows as =0 rather
        /// than vanishing from the report.
        /// </summary>
        private static readonly Dictionary<CommandFilterKind, int> Active = new Dictionary<CommandFilterKind, int>();
        private static string latest = "Latest command route: not-observed\r\n";
        private readonly CommandFilterKind kind;
        private readonly bool queryStatus;
        private readonly Guid group;
        private readonly uint commandId;
        private readonly bool hasNext;
        private bool owned;
        private bool forwarded;

        internal CommandChainDiagnostics(CommandFilterKind kind, bool queryStatus, Guid group, uint commandId, bool hasNext)
        {
            this.kind = kind;
            this.queryStatus = queryStatus;
            this.group = group;
            this.commandId = commandId;
            this.hasNext = hasNext;
        }

        internal static void Installed(CommandFilterKind kind)
        {
            Change(kind, 1);
        }

        internal static void Removed(CommandFilterKind kind)
        {
            Change(kind, -1);
        }

        internal static string Format()
        {
            lock (Gate)
            {
                return "Command chain: " + (Active.Count == 0
                    ? "no-filters-observed"
                    : string.Join(", ", Active.Select(pair => pair.Key + "-filters-installed=" + pair.Value))) + "\r\n" + latest;
            }
        }

        internal void Owned()
        {
            owned = true;
        }

        internal void Forwarding()
        {
            forwarded = true;
        }

        internal int Handled(int result)
        {
            return Publish(result);
        }

        internal int Failed(Exception exception)
        {
            // A null exception falls back to E_FAIL, which the route line prints as 0x80004005.
            var result = exception?.HResult ?? VSConstants.E_FAIL;
            Record(result, exception);
            return result;
        }

        internal int Publish(int result)
        {
            Record(result, null);
            return result;
        }

        private void Record(int result, Exception exception)
        {
            // The line is built outside the lock and only the assignment is guarded; the group is
            // reduced to VSStd2K, VSStd97 or other, and the result is printed as eight hex digits.
            var entry = string.Format(
                CultureInfo.InvariantCulture,
                "Latest command route: filter={0}, phase={1}, command-group={2}, command-id={3}, next-target={4}, owned={5}, forwarded={6}, result=0x{7:X8}, exception-type={8}\r\n",
                kind,
                queryStatus ? "query-status" : "exec",
                group == VSConstants.VSStd2K ? "VSStd2K" : group == VSConstants.GUID_VSStandardCommandSet97 ? "VSStd97" : "other",
                commandId,
                hasNext,
                owned,
                forwarded,
                result,
                exception?.GetType().FullName ?? "none");
            lock (Gate)
            {
                latest = entry;
            }
        }

        private static void Change(CommandFilterKind kind, int delta)
        {
            lock (Gate)
            {
                // TryGetValue leaves count at 0 for a kind not yet seen, so the first Installed
                // stores 1.
                Active.TryGetValue(kind, out var count);
                Active[kind] = count + delta;
            }
        }
    }
}
