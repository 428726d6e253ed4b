namespace SytaFen.SsmsExtension.Reliability
{
    using System.Collections.Generic;
    using System.Linq;

    internal enum CommandFilterKind
    {
        EditorLanguage,
    }

    /// <summary>
    /// Counts the command filters SytaFen inserts into and removes from the
    /// editor command chain, for the diagnostics report.
    /// </summary>
    internal static class CommandChainDiagnostics
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<CommandFilterKind, int> Active = new Dictionary<CommandFilterKind, int>();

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
                return "Latest command chain: " + (Active.Count == 0
                    ? "no-filters-observed"
                    : string.Join(", ", Active.Select(pair => pair.Key + "-filters-installed=" + pair.Value))) + "\r\n";
            }
        }

        private static void Change(CommandFilterKind kind, int delta)
        {
            lock (Gate)
            {
                Active.TryGetValue(kind, out var count);
                Active[kind] = count + delta;
            }
        }
    }
}
