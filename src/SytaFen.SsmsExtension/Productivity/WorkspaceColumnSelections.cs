using System;
using System.Collections.Generic;
using System.Linq;
using SytaFen.Core.Language;

namespace SytaFen.SsmsExtension.Productivity
{
    /// <summary>
    /// The set of column names selected per binding. Keyed by binding identity, not by the
    /// resolved name or object: a local and a catalog source may share a name, and a repeated
    /// reference has no reliable single expression. Per-binding selection is the contract.
    /// </summary>
    internal sealed class WorkspaceColumnSelections
    {
        private readonly IReadOnlyList<WorkspaceSourceChoice> choices;
        private readonly Dictionary<WorkspaceSourceChoice, SqlRowsetSymbol> sources = new Dictionary<WorkspaceSourceChoice, SqlRowsetSymbol>();
        private readonly Dictionary<WorkspaceSourceChoice, HashSet<string>> selections = new Dictionary<WorkspaceSourceChoice, HashSet<string>>();

        internal WorkspaceColumnSelections(IReadOnlyList<WorkspaceSourceChoice> choices)
        {
            this.choices = choices;
        }

        internal void Set(WorkspaceSourceChoice choice, SqlRowsetSymbol source, IEnumerable<string> columns)
        {
            sources[choice] = source;
            // A later Set for the same choice replaces its columns rather than merging them, and
            // matching ignores case, so "Id" and "ID" count once.
            selections[choice] = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        }

        internal bool Contains(WorkspaceSourceChoice choice, string column)
        {
            HashSet<string> selected;
            return selections.TryGetValue(choice, out selected) && selected.Contains(column);
        }

        internal int BindingCount
        {
            // Counts every choice, whether or not it has a selection.
            get { return choices.Count; }
        }

        internal int SelectedBindingCount
        {
            // Bindings whose selection was set to an empty list are not counted.
            get { return selections.Count(pair => pair.Value.Count > 0); }
        }

        internal int ColumnCount
        {
            get { return selections.Sum(pair => pair.Value.Count); }
        }

        /// <summary>
        /// One column list per selected binding, in the order of the choices.
        /// </summary>
        internal string Preview()
        {
            // Output follows the order of the choices, not the order of Set calls. Choices never
            // set, or set with no columns, are left out.
            return string.Join(",\r\n", choices
                .Where(choice => sources.ContainsKey(choice) && selections[choice].Count > 0)
                .Select(choice => SqlProductivityEdits.ColumnList(sources[choice], selections[choice], true)));
        }
    }
}
