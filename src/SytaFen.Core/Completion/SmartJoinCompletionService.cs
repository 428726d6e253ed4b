/*
 * Offers JOIN completions built from foreign-key metadata when the caret is on a table name typed
 * right after a JOIN keyword. GetSuggestions finds that position with SmartJoinContext and checks
 * that the metadata snapshot matches the expected editor tab and connection. It then parses a copy
 * of the text in which the partial name is replaced by a complete placeholder join, so the parser
 * can report which table sources are visible there. Those sources are resolved to metadata tables.
 * Each foreign key linking a matching table to one of them yields a suggestion whose edit inserts
 * the table, a new alias and the ON conditions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SytaFen.Core.Context;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion {
    /// <summary>Suggests metadata-backed JOIN conditions after an explicit JOIN keyword.</summary>
    public sealed class SmartJoinCompletionService {
        /// <summary>
        /// Snapshot section names; if either is listed as unavailable, IsSafeSnapshot rejects the
        /// snapshot.
        /// </summary>
        private const string RelationshipsSection = "foreign-key-relationships";
        private const string ObjectsSection = "objects";
        /// <summary>
        /// Object name of the placeholder join in the analysis text; bindings with this name are
        /// dropped from the visible sources.
        /// </summary>
        private const string AnalysisTarget = "__sytafen_join_target";
        /// <summary>
        /// Matches JOIN, optionally preceded by INNER, LEFT, RIGHT or FULL (the last three with an
        /// optional OUTER), followed only by whitespace. The leading start-or-whitespace group
        /// stops a word that merely ends in JOIN from matching.
        /// </summary>
        private static readonly Regex JoinSuffix = new Regex(
            @"(?:^|\s)(?:(?:INNER|LEFT(?:\s+OUTER)?|RIGHT(?:\s+OUTER)?|FULL(?:\s+OUTER)?)\s+)?JOIN\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private readonly ISqlDeepParser parser;

        /// <summary>Creates the service.</summary>
        public SmartJoinCompletionService(ISqlDeepParser parser = null) {
            this.parser = parser ?? new ScriptDomSqlParser();
        }

        /// <summary>Resolves direct SmartJoin suggestions for visible table or view sources.</summary>
        public SmartJoinCompletionResult GetSuggestions(
            string text,
            int caretPosition,
            long documentVersion,
            MetadataSnapshot snapshot,
            EditorContextStamp expectedContext,
            bool insertObjectNameOnly) {
            // Bad arguments throw. Each early return after these checks records how far the
            // pipeline got: Empty(false, false) when no JOIN position is found, Empty(true, false)
            // when the snapshot is rejected, and Empty(true, true) when parsing fails.
            if (text == null) {
                throw new ArgumentNullException("text");
            }

            if (caretPosition < 0 || caretPosition > text.Length) {
                throw new ArgumentOutOfRangeException("caretPosition");
            }

            if (documentVersion < 0) {
                throw new ArgumentOutOfRangeException("documentVersion");
            }

            SmartJoinContext context;
            if (!SmartJoinContext.TryDetect(text, caretPosition, out context)) {
                return Empty(false, false);
            }

            if (!IsSafeSnapshot(snapshot, expectedContext)) {
                return Empty(true, false);
            }

            SqlParseSnapshot parse = parser.Parse(context.CreateAnalysisText(text), documentVersion, System.Threading.CancellationToken.None);
            // A parse result for a different document version counts as a failed parse.
            if (parse == null || parse.DocumentVersion != documentVersion) {
                return Empty(true, true);
            }

            // The rewrite changes only text from QualifiedStart onward, so QualifiedStart
            // addresses the same spot in both texts.
            SqlTableSourceBinding[] visibleBindings = parse.TableSourceMap
                .GetVisible(context.QualifiedStart)
                .Where(binding => !string.Equals(binding.ObjectName, AnalysisTarget, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Schema ids that occur more than once are left out, so tables in those schemas fail
            // the TryGetValue test below.
            var schemas = snapshot.Schemas
                .GroupBy(schema => schema.Id)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => group.Single());

            IReadOnlyList<ResolvedSource> sources = ResolveSources(visibleBindings, snapshot);
            if (sources.Count == 0) {
                return new SmartJoinCompletionResult(Array.Empty<SmartJoinSuggestion>(), new SmartJoinCompletionDiagnostics(true, true, visibleBindings.Length, 0, 0));
            }

            // The set starts with the aliases already in the query, and CreateAlias adds each new
            // alias to it, so aliases stay unique across all suggestions. Two suggestions for
            // Customers get c and c2 when c is still free.
            HashSet<string> usedAliases = new HashSet<string>(
                visibleBindings.Select(binding => binding.Alias).Where(alias => !string.IsNullOrWhiteSpace(alias)),
                StringComparer.OrdinalIgnoreCase);
            List<SmartJoinSuggestion> suggestions = new List<SmartJoinSuggestion>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Candidates are non-system tables whose name starts with the typed prefix, ignoring
            // case. Their schema must be known and, if a schema was typed before the dot, must
            // have that name.
            foreach (MetadataObject target in snapshot.Objects
                .Where(item =>
                    item.Kind == MetadataObjectKind.Table
                    && !item.IsSystemObject
                    && item.Name.StartsWith(context.Prefix, StringComparison.OrdinalIgnoreCase)
                    && schemas.TryGetValue(item.SchemaId, out MetadataSchema candidateSchema)
                    && (context.SchemaName.Length == 0 || string.Equals(candidateSchema.Name, context.SchemaName, StringComparison.OrdinalIgnoreCase)))) {
                MetadataSchema targetSchema = schemas[target.SchemaId];
                foreach (ResolvedSource source in sources) {
                    // Connects accepts a foreign key in either direction, so a target referencing
                    // the source and a target the source references both qualify.
                    foreach (MetadataForeignKeyRelationship relationship in snapshot.Relationships.Where(item => Connects(item, source.Object.Id, target.Id))) {
                        // The key leaves out the binding, so if one table is visible twice under
                        // different aliases, only the first binding produces a suggestion for each
                        // relationship.
                        string key = source.Object.Id + ":" + target.Id + ":" + relationship.Id;
                        if (!seen.Add(key)) {
                            continue;
                        }

                        string suggestedAlias = CreateAlias(target.Name, usedAliases);
                        CompletionEdit edit = CreateEdit(text, context, source, target, targetSchema, relationship, suggestedAlias, insertObjectNameOnly);
                        // The display shows the target column of the first column pair only; the
                        // edit joins on every pair.
                        string targetColumn = TargetColumnName(relationship.Columns[0], relationship, target.Id);
                        string display = DatabaseObjectCompletionService.QuoteIdentifier(targetSchema.Name) + "." + DatabaseObjectCompletionService.QuoteIdentifier(target.Name) + UiText.Get("Completion.ViaColumn") + DatabaseObjectCompletionService.QuoteIdentifier(targetColumn);
                        suggestions.Add(new SmartJoinSuggestion(display, target.Name, UiText.Get("Completion.DirectFk") + relationship.Name, edit, relationship.Id, source.Object.Id, target.Id, relationship.Columns.Count, suggestedAlias));
                    }
                }
            }

            // Sorting by filter text, then relationship id, then source object id keeps the list
            // order independent of snapshot enumeration.
            SmartJoinSuggestion[] ordered = suggestions
                .OrderBy(item => item.FilterText, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.RelationshipId)
                .ThenBy(item => item.SourceObjectId)
                .ToArray();
            return new SmartJoinCompletionResult(ordered, new SmartJoinCompletionDiagnostics(true, true, visibleBindings.Length, ordered.Length, ordered.Length));
        }

        /// <summary>Returns whether the caret follows a JOIN keyword in executable SQL.</summary>
        public static bool IsAvailableContext(string text, int caretPosition) {
            // Runs the same checks and context detection as GetSuggestions, without metadata or
            // parsing.
            if (text == null) {
                throw new ArgumentNullException("text");
            }

            if (caretPosition < 0 || caretPosition > text.Length) {
                throw new ArgumentOutOfRangeException("caretPosition");
            }

            SmartJoinContext context;
            return SmartJoinContext.TryDetect(text, caretPosition, out context);
        }

        /// <summary>
        /// Builds the quoted target name, schema-qualified unless insertObjectNameOnly is set, then
        /// the alias. One ON or AND line per column pair follows; each compares the target column,
        /// through the new alias, with the source column, through the source alias or else the
        /// source object name. For a typed sales.Cu with insertObjectNameOnly set, the edit starts
        /// at TokenStart and replaces only Cu. Otherwise it replaces all of sales.Cu.
        /// </summary>
        private static CompletionEdit CreateEdit(
            string text,
            SmartJoinContext context,
            ResolvedSource source,
            MetadataObject target,
            MetadataSchema targetSchema,
            MetadataForeignKeyRelationship relationship,
            string targetAlias,
            bool insertObjectNameOnly) {
            string tableName = insertObjectNameOnly ? DatabaseObjectCompletionService.QuoteIdentifier(target.Name) : DatabaseObjectCompletionService.QuoteIdentifier(targetSchema.Name) + "." + DatabaseObjectCompletionService.QuoteIdentifier(target.Name);
            string sourceField = string.IsNullOrWhiteSpace(source.Binding.Alias) ? DatabaseObjectCompletionService.QuoteIdentifier(source.Object.Name) : DatabaseObjectCompletionService.QuoteIdentifier(source.Binding.Alias);
            string aliasField = DatabaseObjectCompletionService.QuoteIdentifier(targetAlias);
            string newLine = PreferredNewLine(text);
            // Condition lines take the leading whitespace of the JOIN target's line plus four
            // spaces.
            string indentation = LineIndent(text, context.QualifiedStart) + "    ";
            var insertion = new StringBuilder();
            insertion.Append(tableName).Append(' ').Append(aliasField);
            for (int i = 0; i < relationship.Columns.Count; i++) {
                MetadataForeignKeyColumn pair = relationship.Columns[i];
                insertion.Append(newLine)
                    .Append(indentation)
                    .Append(i == 0 ? "ON " : "AND ")
                    .Append(aliasField).Append('.').Append(DatabaseObjectCompletionService.QuoteIdentifier(TargetColumnName(pair, relationship, target.Id)))
                    .Append(" = ")
                    .Append(sourceField).Append('.').Append(DatabaseObjectCompletionService.QuoteIdentifier(SourceColumnName(pair, relationship, source.Object.Id)));
            }

            int start = insertObjectNameOnly ? context.TokenStart : context.QualifiedStart;
            return new CompletionEdit(start, context.CaretPosition - start, insertion.ToString());
        }

        /// <summary>
        /// Resolves each binding with dbo as the default schema. Bindings that fail to resolve, or
        /// resolve to something other than a table, are dropped.
        /// </summary>
        private static IReadOnlyList<ResolvedSource> ResolveSources(IEnumerable<SqlTableSourceBinding> bindings, MetadataSnapshot snapshot) {
            var result = new List<ResolvedSource>();
            CompletionSourceObjectResolver resolver = new CompletionSourceObjectResolver(snapshot);
            foreach (SqlTableSourceBinding binding in bindings) {
                MetadataObject source;
                string failureReason;
                if (resolver.TryResolve(binding.ServerName, binding.DatabaseName, binding.SchemaName, binding.ObjectName, "dbo", out source, out failureReason) && source.Kind == MetadataObjectKind.Table) {
                    result.Add(new ResolvedSource(binding, source));
                }
            }

            return result;
        }

        private static bool Connects(MetadataForeignKeyRelationship relationship, int sourceObjectId, int targetObjectId) {
            return (relationship.ReferencingObjectId == sourceObjectId && relationship.ReferencedObjectId == targetObjectId)
                || (relationship.ReferencingObjectId == targetObjectId && relationship.ReferencedObjectId == sourceObjectId);
        }

        /// <summary>
        /// Chooses the target's side of the pair: the referencing column when the target holds the
        /// foreign key, else the referenced one. SourceColumnName mirrors this for the source.
        /// </summary>
        private static string TargetColumnName(MetadataForeignKeyColumn pair, MetadataForeignKeyRelationship relationship, int targetObjectId) {
            return relationship.ReferencingObjectId == targetObjectId ? pair.ReferencingColumnName : pair.ReferencedColumnName;
        }

        private static string SourceColumnName(MetadataForeignKeyColumn pair, MetadataForeignKeyRelationship relationship, int sourceObjectId) {
            return relationship.ReferencingObjectId == sourceObjectId ? pair.ReferencingColumnName : pair.ReferencedColumnName;
        }

        /// <summary>
        /// Takes lowercase initials: the first letter or digit of each alphanumeric run, plus each
        /// uppercase letter that follows a lowercase one. OrderLine_Item gives oli and Customers
        /// gives c; a name with no letters or digits gives t. A taken alias gets a suffix counting
        /// up from 2, as in oli2.
        /// </summary>
        private static string CreateAlias(string objectName, ISet<string> usedAliases) {
            var initials = new List<char>();
            bool hasCurrentWord = false;
            for (int i = 0; i < objectName.Length; i++) {
                char value = objectName[i];
                if (!char.IsLetterOrDigit(value)) {
                    hasCurrentWord = false;
                    continue;
                }

                if (!hasCurrentWord || i == 0 || (char.IsUpper(value) && i > 0 && char.IsLower(objectName[i - 1]))) {
                    initials.Add(char.ToLowerInvariant(value));
                }

                hasCurrentWord = true;
            }

            string basis = initials.Count == 0 ? "t" : new string(initials.ToArray());
            string alias = basis;
            int ordinal = 2;
            while (usedAliases.Contains(alias)) {
                alias = basis + ordinal++.ToString(CultureInfo.InvariantCulture);
            }

            usedAliases.Add(alias);
            return alias;
        }

        /// <summary>
        /// Uses CRLF when any CRLF appears, LF when only bare LF does, and CRLF when there is no
        /// LF.
        /// </summary>
        private static string PreferredNewLine(string text) {
            return text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : text.IndexOf('\n') >= 0 ? "\n" : "\r\n";
        }

        /// <summary>
        /// Returns the spaces and tabs at the start of the line containing position, with each tab
        /// widened to four spaces. A tab followed by two spaces gives six spaces.
        /// </summary>
        private static string LineIndent(string text, int position) {
            int start = position;
            while (start > 0 && text[start - 1] != '\n' && text[start - 1] != '\r') {
                start--;
            }

            int end = start;
            while (end < position && (text[end] == ' ' || text[end] == '\t')) {
                end++;
            }

            return text.Substring(start, end - start).Replace("\t", "    ");
        }

        /// <summary>
        /// Requires a matching tab id and connection version, a state other than Unavailable, and
        /// neither the objects section nor the relationships section marked unavailable.
        /// </summary>
        private static bool IsSafeSnapshot(MetadataSnapshot snapshot, EditorContextStamp expectedContext) {
            return snapshot != null
                && expectedContext != null
                && snapshot.State != MetadataLoadState.Unavailable
                && string.Equals(snapshot.ContextStamp.TabId, expectedContext.TabId, StringComparison.Ordinal)
                && snapshot.ContextStamp.ConnectionVersion == expectedContext.ConnectionVersion
                && !snapshot.UnavailableSections.Any(section => string.Equals(section, ObjectsSection, StringComparison.OrdinalIgnoreCase) || string.Equals(section, RelationshipsSection, StringComparison.OrdinalIgnoreCase));
        }

        private static SmartJoinCompletionResult Empty(bool contextDetected, bool safeSnapshotAccepted) {
            return new SmartJoinCompletionResult(Array.Empty<SmartJoinSuggestion>(), new SmartJoinCompletionDiagnostics(contextDetected, safeSnapshotAccepted, 0, 0, 0));
        }

        private sealed class ResolvedSource {
            internal ResolvedSource(SqlTableSourceBinding binding, MetadataObject metadataObject) {
                Binding = binding;
                Object = metadataObject;
            }

            internal SqlTableSourceBinding Binding { get; }
            internal MetadataObject Object { get; }
        }

        /// <summary>
        /// QualifiedStart is where a typed schema qualifier begins, and equals TokenStart when
        /// there is none. TokenStart is where the name being typed begins.
        /// </summary>
        private sealed class SmartJoinContext {
            private SmartJoinContext(int qualifiedStart, int tokenStart, int caretPosition, string schemaName, string prefix) {
                QualifiedStart = qualifiedStart;
                TokenStart = tokenStart;
                CaretPosition = caretPosition;
                SchemaName = schemaName;
                Prefix = prefix;
            }

            internal int QualifiedStart { get; }
            internal int TokenStart { get; }
            internal int CaretPosition { get; }
            internal string SchemaName { get; }
            internal string Prefix { get; }

            /// <summary>
            /// Replaces the qualifier and partial name up to the caret with a complete join and
            /// keeps the text after the caret. JOIN Cu becomes JOIN __sytafen_join_target __sat ON
            /// 1 = 1.
            /// </summary>
            internal string CreateAnalysisText(string text) {
                return text.Remove(QualifiedStart, CaretPosition - QualifiedStart)
                    .Insert(QualifiedStart, AnalysisTarget + " __sat ON 1 = 1");
            }

            internal static bool TryDetect(string text, int caretPosition, out SmartJoinContext context) {
                context = null;
                SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);
                if (!scan.IsCompletionAllowed || scan.ActiveToken == null || scan.ActiveToken.End != caretPosition) {
                    return false;
                }

                int tokenStart = scan.ActiveToken.Start;
                int qualifiedStart = tokenStart;
                string schemaName = string.Empty;
                // A dot just before the token marks a qualifier, and the token characters before
                // the dot become the schema name. For LEFT JOIN sales.Cu, the schema name is
                // sales, QualifiedStart is at the s and TokenStart is at the C.
                if (tokenStart > 1 && text[tokenStart - 1] == '.') {
                    int separator = tokenStart - 1;
                    int schemaStart = separator;
                    while (schemaStart > 0 && CompletionTokenLocator.IsTokenCharacter(text[schemaStart - 1])) {
                        schemaStart--;
                    }

                    if (schemaStart < separator) {
                        schemaName = text.Substring(schemaStart, separator - schemaStart);
                        qualifiedStart = schemaStart;
                    }
                }

                string prefixContext = text.Substring(0, qualifiedStart);
                Match match = JoinSuffix.Match(prefixContext);
                // The match has to reach the end of the text before the qualifier, so JOIN must be
                // the last word there.
                if (!match.Success || match.Index + match.Length != prefixContext.Length) {
                    return false;
                }

                context = new SmartJoinContext(qualifiedStart, tokenStart, caretPosition, schemaName, scan.ActiveToken.Text);
                return true;
            }
        }
    }
}
