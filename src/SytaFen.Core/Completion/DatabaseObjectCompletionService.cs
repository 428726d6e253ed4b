/*
 * Builds the ranked completion list of catalog objects and schemas where a statement names a row
 * source, an UPDATE or INSERT target, or the procedure after EXEC. It scans the text up to the
 * caret to get the statement context and any typed "schema." qualifier. It refuses to answer
 * unless the metadata snapshot matches the expected tab and connection version and its objects
 * section is loaded. Each catalog object then passes kind, system-object, schema, qualifier and
 * prefix filters, and every outcome is counted in the diagnostics. When no qualifier is typed,
 * schemas that held a surviving object are offered too, and everything is sorted by match quality,
 * then by display text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    /// <summary>
    /// Suggests schemas and catalog objects where a statement names one: a row source after
    /// FROM or JOIN, an UPDATE or INSERT INTO target, or the procedure after EXEC.
    /// </summary>
    public sealed class DatabaseObjectCompletionService
    {
        /// <summary>
        /// Snapshot section name whose listing as unavailable blocks all object suggestions.
        /// IsSafeSnapshot compares it ignoring case.
        /// </summary>
        private const string ObjectsSection = "objects";

        public DatabaseObjectCompletionResult GetSuggestions(
            string text,
            int caretPosition,
            MetadataSnapshot snapshot,
            EditorContextStamp expectedContext,
            string defaultSchema,
            bool includeSystemStoredProcedures,
            bool insertObjectNameOnly,
            CompletionMatchingMode matchingMode)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            // The caret may equal text.Length, which means it sits at the end of the text.
            if (caretPosition < 0 || caretPosition > text.Length)
                throw new ArgumentOutOfRangeException(nameof(caretPosition));

            var diagnostics = new DatabaseObjectCompletionDiagnostics();
            var ranked = new List<KeyValuePair<CompletionMatch, DatabaseObjectSuggestion>>();
            SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);
            // The snapshot check is recorded before the context gate, so the diagnostics show it
            // even when the scan rejects the position.
            diagnostics.SafeSnapshotAccepted = IsSafeSnapshot(snapshot, expectedContext);
            // Each of the three failures returns an empty list together with the diagnostics
            // gathered so far, so the caller can see which gate stopped completion.
            if (!scan.IsCompletionAllowed || !IsObjectContext(scan.StatementContext) || !diagnostics.SafeSnapshotAccepted)
                return new DatabaseObjectCompletionResult(Array.Empty<DatabaseObjectSuggestion>(), diagnostics);

            // After "schema." the qualifier is already typed: only that schema's names are offered.
            string qualifier = scan.IsAfterAliasDot ? scan.Alias : null;
            // The prefix is the word that ends at the caret. It is empty when the caret is inside
            // a word or follows no word.
            string prefix = CompletionTokenLocator.TryFindActiveToken(text, caretPosition, out CompletionToken token)
                ? token.Text
                : string.Empty;
            // Schemas whose Id appears more than once are dropped, so their objects count as
            // MissingSchema instead of resolving to one of the duplicates.
            Dictionary<int, MetadataSchema> schemas = snapshot.Schemas.GroupBy(item => item.Id)
                .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
            var offeredSchemas = new HashSet<int>();
            foreach (MetadataObject item in snapshot.Objects)
            {
                // TryGetKind decides from the statement context which object kinds qualify and
                // which suggestion kind each one gets.
                if (!TryGetKind(scan.StatementContext, item, out DatabaseObjectSuggestionKind kind))
                {
                    diagnostics.KindRejected++;
                    continue;
                }

                diagnostics.KindAccepted++;
                if (item.IsSystemObject)
                {
                    // System objects are kept after FROM or JOIN, and after EXEC only when
                    // includeSystemStoredProcedures is set. UPDATE and INSERT targets reject them.
                    bool accepted = scan.StatementContext == SqlStatementContext.TableSource
                        || (scan.StatementContext == SqlStatementContext.ExecuteTarget && includeSystemStoredProcedures);
                    if (!accepted)
                    {
                        diagnostics.SystemRejected++;
                        continue;
                    }

                    diagnostics.SystemAccepted++;
                }

                if (!schemas.TryGetValue(item.SchemaId, out MetadataSchema schema))
                {
                    diagnostics.MissingSchema++;
                    continue;
                }

                diagnostics.SchemaResolved++;
                // The qualifier match ignores case, so a typed "SALES." selects a schema named
                // "sales".
                if (qualifier != null && !string.Equals(schema.Name, qualifier, StringComparison.OrdinalIgnoreCase))
                {
                    diagnostics.QualifiedSchemaRejected++;
                    continue;
                }

                // The schema is recorded before the prefix test, so it can still be offered by its
                // own name when none of its objects match the prefix.
                offeredSchemas.Add(schema.Id);
                CompletionMatch match = CompletionMatchingService.Match(item.Name, prefix, matchingMode);
                if (!match.IsMatch)
                {
                    diagnostics.PrefixRejected++;
                    continue;
                }

                diagnostics.PrefixMatched++;
                // The inserted text is the bare name when a qualifier is already typed. It is also
                // the bare name when insertObjectNameOnly is set and the object lives in the
                // default schema; otherwise it is "schema.name". With default schema "dbo", object
                // "Order Lines" in dbo inserts "[Order Lines]" in name-only mode and "dbo.[Order
                // Lines]" otherwise.
                string name = QuoteIdentifier(item.Name);
                string qualified = QuoteIdentifier(schema.Name) + "." + name;
                // An unqualified name only resolves in the default schema.
                string insert = qualifier != null
                    || (insertObjectNameOnly && string.Equals(schema.Name, defaultSchema, StringComparison.OrdinalIgnoreCase))
                    ? name
                    : qualified;
                // System table-valued functions get a call suffix from FunctionInvocation. The
                // suffix is added to the inserted text only, not to the display text.
                if (kind == DatabaseObjectSuggestionKind.BuiltInFunction)
                    insert += FunctionInvocation.Suffix(text, caretPosition, snapshot, item.Id);
                // The display text drops the schema after a typed qualifier and is
                // schema-qualified otherwise.
                ranked.Add(new KeyValuePair<CompletionMatch, DatabaseObjectSuggestion>(match,
                    new DatabaseObjectSuggestion(qualifier != null ? name : qualified, insert, kind, schema.Name, item.Name)));
            }

            // Schema suggestions appear only without a qualifier, because a typed "schema." has
            // already chosen the schema.
            if (qualifier == null)
            {
                foreach (int schemaId in offeredSchemas)
                {
                    MetadataSchema schema = schemas[schemaId];
                    CompletionMatch match = CompletionMatchingService.Match(schema.Name, prefix, matchingMode);
                    if (match.IsMatch)
                    {
                        string name = QuoteIdentifier(schema.Name);
                        ranked.Add(new KeyValuePair<CompletionMatch, DatabaseObjectSuggestion>(match,
                            new DatabaseObjectSuggestion(name, name, DatabaseObjectSuggestionKind.Schema, schema.Name, string.Empty)));
                    }
                }
            }

            // Entries sort by the match Kind and Index that CompletionMatchingService set, then by
            // display text ignoring case. A final ordinal sort orders names that differ only by
            // case, so the result order is repeatable.
            DatabaseObjectSuggestion[] suggestions = ranked
                .OrderBy(item => item.Key.Kind)
                .ThenBy(item => item.Key.Index)
                .ThenBy(item => item.Value.DisplayText, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Value.DisplayText, StringComparer.Ordinal)
                .Select(item => item.Value)
                .ToArray();
            diagnostics.FinalSuggestions = suggestions.Length;
            return new DatabaseObjectCompletionResult(suggestions, diagnostics);
        }

        /// <summary>Returns a regular identifier unchanged and brackets any other name.</summary>
        public static string QuoteIdentifier(string identifier)
        {
            // Null, empty and whitespace-only names are rejected with ArgumentException.
            if (string.IsNullOrWhiteSpace(identifier))
                throw new ArgumentException("An identifier is required.", nameof(identifier));

            // Any other name is wrapped in brackets, with each "]" doubled, so "a]b" becomes
            // "[a]]b]".
            return IsRegularIdentifier(identifier)
                ? identifier
                : "[" + identifier.Replace("]", "]]") + "]";
        }

        private static bool IsRegularIdentifier(string identifier)
        {
            // The first character must be a letter, "_" or "#", and the name must not be a
            // built-in keyword. Later characters may also be digits, "@" or "$". So "2020Sales"
            // and "Order Lines" are bracketed, and so is "@x", because "@" is not allowed first.
            char first = identifier[0];
            if (!(char.IsLetter(first) || first == '_' || first == '#')
                || KeywordCompletionService.IsBuiltInKeyword(identifier))
                return false;

            for (int index = 1; index < identifier.Length; index++)
            {
                char value = identifier[index];
                if (!char.IsLetterOrDigit(value) && value != '_' && value != '@' && value != '#' && value != '$')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// These are the only four scanner contexts in which object completion runs.
        /// </summary>
        private static bool IsObjectContext(SqlStatementContext context)
        {
            return context == SqlStatementContext.TableSource
                || context == SqlStatementContext.UpdateTarget
                || context == SqlStatementContext.InsertTarget
                || context == SqlStatementContext.ExecuteTarget;
        }

        /// <summary>
        /// After EXEC only stored procedures qualify. In the other contexts tables and views
        /// qualify, and table-valued functions qualify only in TableSource, so UPDATE and INSERT
        /// targets reject them.
        /// </summary>
        private static bool TryGetKind(SqlStatementContext context, MetadataObject item, out DatabaseObjectSuggestionKind kind)
        {
            // Table is the default kind. It is assigned first so the out parameter is set on every
            // path and serves the table case directly.
            kind = DatabaseObjectSuggestionKind.Table;
            if (context == SqlStatementContext.ExecuteTarget)
            {
                kind = DatabaseObjectSuggestionKind.StoredProcedure;
                return item.Kind == MetadataObjectKind.StoredProcedure;
            }

            switch (item.Kind)
            {
                case MetadataObjectKind.Table:
                    return true;
                case MetadataObjectKind.View:
                    kind = DatabaseObjectSuggestionKind.View;
                    return true;
                case MetadataObjectKind.TableValuedFunction:
                    // Built-in (system) table-valued functions are invoked with their parameters.
                    kind = item.IsSystemObject
                        ? DatabaseObjectSuggestionKind.BuiltInFunction
                        : DatabaseObjectSuggestionKind.TableValuedFunction;
                    return context == SqlStatementContext.TableSource;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The snapshot must exist and not be Unavailable. Its tab id must match ordinally and its
        /// connection version must match the expected stamp, and the objects section must not be
        /// listed as unavailable. Names from another tab or an older connection are therefore never
        /// offered.
        /// </summary>
        private static bool IsSafeSnapshot(MetadataSnapshot snapshot, EditorContextStamp expectedContext)
        {
            return snapshot != null
                && expectedContext != null
                && snapshot.State != MetadataLoadState.Unavailable
                && string.Equals(snapshot.ContextStamp.TabId, expectedContext.TabId, StringComparison.Ordinal)
                && snapshot.ContextStamp.ConnectionVersion == expectedContext.ConnectionVersion
                && !snapshot.UnavailableSections.Any(section => string.Equals(section, ObjectsSection, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class DatabaseObjectCompletionResult
    {
        internal DatabaseObjectCompletionResult(
            IEnumerable<DatabaseObjectSuggestion> suggestions,
            DatabaseObjectCompletionDiagnostics diagnostics)
        {
            // Copies the sequence once into a read-only list, so a lazy sequence is enumerated a
            // single time.
            Suggestions = new ReadOnlyCollection<DatabaseObjectSuggestion>(new List<DatabaseObjectSuggestion>(suggestions));
            Diagnostics = diagnostics;
        }

        public IReadOnlyList<DatabaseObjectSuggestion> Suggestions { get; }
        public DatabaseObjectCompletionDiagnostics Diagnostics { get; }
    }

    /// <summary>How many catalog objects each filter stage accepted or rejected.</summary>
    public sealed class DatabaseObjectCompletionDiagnostics
    {
        /// <summary>
        /// The constructor and setters are internal, so only this assembly creates and fills the
        /// counters.
        /// </summary>
        internal DatabaseObjectCompletionDiagnostics()
        {
        }

        public bool SafeSnapshotAccepted { get; internal set; }
        /// <summary>
        /// When the gates pass, every object adds one to KindAccepted or KindRejected. Then
        /// KindAccepted = SystemRejected + MissingSchema + SchemaResolved, and SchemaResolved =
        /// QualifiedSchemaRejected + PrefixRejected + PrefixMatched. FinalSuggestions =
        /// PrefixMatched + matching schema entries.
        /// </summary>
        public int KindAccepted { get; internal set; }
        public int KindRejected { get; internal set; }
        public int SystemAccepted { get; internal set; }
        public int SystemRejected { get; internal set; }
        public int SchemaResolved { get; internal set; }
        public int MissingSchema { get; internal set; }
        public int QualifiedSchemaRejected { get; internal set; }
        public int PrefixMatched { get; internal set; }
        public int PrefixRejected { get; internal set; }
        public int FinalSuggestions { get; internal set; }
    }
}
