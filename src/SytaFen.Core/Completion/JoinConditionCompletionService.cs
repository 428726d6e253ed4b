/*
 * Offers join conditions for the predicate typed right after the ON of the most recent JOIN in the
 * current T-SQL statement. TryDetectConditionContext finds the word at the caret and checks that
 * ON comes just before it. GetSuggestionsAsync then parses a copy of the text and reads the table
 * sources visible at ON. It resolves them against the metadata snapshot, gathers their columns
 * from the snapshot or lazily from detailsSource, and pairs every earlier source with the last one
 * through foreign keys and same-named columns of compatible type. The document version and editor
 * context are checked again around the await, and any failed step returns an empty result whose
 * diagnostics record how far it got. IsOnKeywordContext separately decides whether the ON keyword
 * itself fits at the caret.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Context;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    public sealed class JoinConditionCompletionService
    {

        /// <summary>
        /// Fewer than two visible sources, or more than this many, ends suggestion building with an
        /// empty result.
        /// </summary>
        private const int MaximumVisibleSources = 16;
        private readonly ISqlDeepParser parser;
        private readonly IMetadataObjectDetailsSource detailsSource;

        /// <summary>
        /// detailsSource may stay null; then columns come only from the snapshot, and an object
        /// with no cached columns empties the result.
        /// </summary>
        public JoinConditionCompletionService(ISqlDeepParser parser = null, IMetadataObjectDetailsSource detailsSource = null)
        {
            this.parser = parser ?? new ScriptDomSqlParser();
            this.detailsSource = detailsSource;
        }

        /// <summary>
        /// Runs the same detection as GetSuggestionsAsync and discards the token span and ON offset
        /// it reports.
        /// </summary>
        public static bool IsAvailableContext(string text, int caretPosition)
        {
            int start;
            int length;
            int on;
            return TryDetectConditionContext(text, caretPosition, out start, out length, out on);
        }

        /// <summary>
        /// True when ON could be typed here: a partial word such as "O" right after "JOIN x", or
        /// whitespace after a completed "JOIN name [AS] alias".
        /// </summary>
        public static bool IsOnKeywordContext(string text, int caretPosition)
        {
            if (text == null || caretPosition < 0 || caretPosition > text.Length)
            {
                return false;
            }
            SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);
            var active = scan.ActiveToken;
            if (!scan.IsCompletionAllowed || scan.IsAfterAliasDot)
            {
                return false;
            }

            // A token ending exactly at the caret is treated as a partly typed keyword and must be
            // a case-insensitive prefix of "ON".
            bool activeIsPartial = active != null && active.End == caretPosition;
            if (activeIsPartial && !"ON".StartsWith(active.Text, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!activeIsPartial)
            {
                // With no partial word, the caret must follow whitespace, so "JOIN Orders o|" is
                // rejected while "JOIN Orders o |" can pass.
                if (caretPosition == 0 || !char.IsWhiteSpace(text[caretPosition - 1]))
                {
                    return false;
                }
            }
            // The partial word is left out of the prefix so that "O" is not mistaken for an alias.
            int prefixEnd = activeIsPartial ? active.Start : caretPosition;
            var prefix = SignificantTokens(text.Substring(0, prefixEnd));
            int joinIndex = FindLast(prefix, "JOIN");
            // CROSS JOIN takes no ON clause.
            if (joinIndex < 0 || joinIndex > 0 && EqualsToken(prefix[joinIndex - 1], "CROSS"))
            {
                return false;
            }

            // An ON, WHERE or semicolon after the JOIN means this join already has its condition
            // or the statement has moved past it.
            for (int index = joinIndex + 1; index < prefix.Count; index++)
            {
                if (EqualsToken(prefix[index], "ON") || EqualsToken(prefix[index], "WHERE") ||
                    prefix[index].Text == ";")
                {
                    return false;
                }
            }

            // After whitespace an alias is required, so "JOIN dbo.Orders " fails and "JOIN
            // dbo.Orders AS o " passes. A partial word only needs some token after JOIN.
            if (!activeIsPartial)
            {
                return HasSimpleJoinedSourceAlias(prefix, joinIndex + 1);
            }
            return prefix.Count > joinIndex + 1;
        }

        /// <summary>
        /// Succeeds only when the tokens from sourceStart are exactly a dotted name, an optional AS
        /// and one alias token, with nothing after them.
        /// </summary>
        private static bool HasSimpleJoinedSourceAlias(IReadOnlyList<LexToken> tokens, int sourceStart)
        {
            int index = sourceStart;
            if (!TryConsumeMultipartName(tokens, ref index))
            {
                return false;
            }
            if (index < tokens.Count && EqualsToken(tokens[index], "AS"))
            {
                index++;
            }
            if (index >= tokens.Count || !IsSimpleIdentifier(tokens[index].Text))
            {
                return false;
            }
            index++;
            return index == tokens.Count;
        }

        /// <summary>
        /// Advances position past one identifier plus any ".identifier" pairs; for "dbo . Orders o"
        /// it moves from 0 to 1 to 3. A trailing dot with nothing after it is left unconsumed.
        /// </summary>
        private static bool TryConsumeMultipartName(IReadOnlyList<LexToken> tokens, ref int position)
        {
            if (position >= tokens.Count || !IsSimpleIdentifier(tokens[position].Text))
            {
                return false;
            }
            position++;
            while (position + 1 < tokens.Count && tokens[position].Text == ".")
            {
                if (!IsSimpleIdentifier(tokens[position + 1].Text))
                {
                    return false;
                }
                position += 2;
            }
            return true;
        }

        /// <summary>
        /// Any non-blank token other than these punctuation marks counts, including keywords and
        /// bracketed names.
        /// </summary>
        private static bool IsSimpleIdentifier(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && text != "." && text != "," && text != ";" &&
                text != "(" && text != ")";
        }


        /// <summary>
        /// Checks run in order: detection, freshness and snapshot match, parse, source visibility,
        /// name resolution, column loading, and a last freshness check. Only then are suggestions
        /// built; every early exit returns an empty result.
        /// </summary>
        public async Task<JoinConditionCompletionResult> GetSuggestionsAsync(
            string text,
            int caretPosition,
            long documentVersion,
            MetadataSnapshot snapshot,
            EditorContextStamp expectedContext,
            Func<long, bool> isDocumentVersionCurrent,
            CancellationToken cancellationToken,
            string defaultSchema = "dbo",
            Func<EditorContextStamp, bool> isEditorContextCurrent = null)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            if (caretPosition < 0 || caretPosition > text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            }
            if (documentVersion < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            }
            // contextDetected is false only here; every later empty result reports true.
            if (!TryDetectConditionContext(text, caretPosition, out int tokenStart, out int tokenLength, out int onPosition))
            {
                return Empty(tokenStart, tokenLength, false);
            }
            if (!IsCurrent(documentVersion, expectedContext, isDocumentVersionCurrent, isEditorContextCurrent) ||
                !IsSafeSnapshot(snapshot, expectedContext))
            {
                return Empty(tokenStart, tokenLength, true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Replacing the word being typed with a complete predicate gives ON a valid condition,
            // so "... ON cu" parses as "... ON 1 = 1" and the table source map can be built.
            string analysis = text.Remove(tokenStart, tokenLength).Insert(tokenStart, "1 = 1");
            SqlParseSnapshot parse = parser.Parse(analysis, documentVersion, cancellationToken);
            // A parse for some other document version cannot be trusted for these offsets.
            if (parse == null || parse.DocumentVersion != documentVersion)
            {
                return Empty(tokenStart, tokenLength, true);
            }
            SqlTableSourceBinding[] visible = ExcludeUpdateTargetBinding(
                text,
                onPosition,
                parse.TableSourceMap.GetVisible(onPosition).ToArray());
            // When parse errors leave fewer than two sources, the sources are rebuilt lexically
            // from the text before ON.
            if (visible.Length < 2 && parse.HasErrors && onPosition > 0)
            {
                string prefix = text.Substring(0, onPosition);
                if (SqlLexicalSourceRecovery.TryBuild(prefix, prefix.Length, documentVersion, out _, out var recovered))
                {
                    visible = recovered.GetVisible(prefix.Length).ToArray();
                }
            }
            if (visible.Length < 2 || visible.Length > MaximumVisibleSources)
            {
                return Empty(tokenStart, tokenLength, true, visible.Length);
            }

            var resolver = new CompletionSourceObjectResolver(snapshot);
            var resolved = new List<ResolvedSource>();
            // Every visible source must resolve against the snapshot; if a single one cannot, no
            // suggestions are made.
            for (int index = 0; index < visible.Length; index++)
            {
                SqlTableSourceBinding binding = visible[index];
                if (!resolver.TryResolve(binding.ServerName, binding.DatabaseName, binding.SchemaName,
                    binding.ObjectName, defaultSchema, out MetadataObject value, out string _))
                {
                    return Empty(tokenStart, tokenLength, true, visible.Length);
                }
                resolved.Add(new ResolvedSource(binding, value, index));
            }

            // Keyed by object id so that a table joined to itself loads its columns only once.
            var columns = new Dictionary<int, IReadOnlyList<MetadataColumn>>();
            int lazyRequests = 0;
            foreach (ResolvedSource source in resolved)
            {
                if (columns.ContainsKey(source.Object.Id))
                {
                    continue;
                }
                IReadOnlyList<MetadataColumn> cached = snapshot.Columns.Where(item => item.ObjectId == source.Object.Id).ToArray();
                // An object with no columns in the snapshot is fetched on demand; each fetch
                // counts towards lazyRequests in the diagnostics.
                if (cached.Count == 0 && detailsSource != null)
                {
                    lazyRequests++;
                    MetadataObjectDetails details = await detailsSource.GetObjectDetailsAsync(
                        expectedContext ?? snapshot.ContextStamp, source.Object.Id, cancellationToken)
                        .ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The document or editor may have changed during the await, and the reply must
                    // match the requested object and be usable.
                    if (!IsCurrent(documentVersion, expectedContext, isDocumentVersionCurrent,
                        isEditorContextCurrent) || details == null || details.ObjectId != source.Object.Id ||
                        details.State == MetadataLoadState.Unavailable)
                    {
                        return Empty(tokenStart, tokenLength, true, visible.Length);
                    }
                    cached = details.Columns;
                }
                if (cached.Count == 0)
                {
                    return Empty(tokenStart, tokenLength, true, visible.Length);
                }
                columns[source.Object.Id] = cached;
            }

            if (!IsCurrent(documentVersion, expectedContext, isDocumentVersionCurrent, isEditorContextCurrent))
            {
                return Empty(tokenStart, tokenLength, true, visible.Length);
            }

            // The last visible source is taken as the table being joined; each earlier source is
            // paired with it.
            ResolvedSource target = resolved[resolved.Count - 1];
            var suggestions = new List<JoinConditionSuggestion>();
            // Expressions are deduplicated case-insensitively, so a foreign key giving the same
            // text as a name match is listed once, under the key.
            var seenNormalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ResolvedSource source in resolved.Take(resolved.Count - 1))
            {
                IEnumerable<MetadataForeignKeyRelationship> relations = snapshot.Relationships.Where(item =>
                    Connects(item, source.Object.Id, target.Object.Id));
                foreach (MetadataForeignKeyRelationship relation in relations)
                {
                    string expression = BuildForeignKeyExpression(source, target, relation);
                    if (seenNormalized.Add(expression))
                    {
                        suggestions.Add(new JoinConditionSuggestion(
                            expression, UiText.Get("Completion.ForeignKey") + relation.Name,
                            JoinConditionSuggestionKind.ForeignKey, source.Order, relation.Id));
                    }
                }

                // Left columns are indexed by name; if names repeat ignoring case, the lowest
                // ordinal wins.
                var leftColumns = columns[source.Object.Id].GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.OrderBy(item => item.Ordinal).First())
                    .ToDictionary(item => item.Name, StringComparer.OrdinalIgnoreCase);
                // Target columns are walked in ordinal order and kept only where the earlier
                // source has a column of the same name.
                foreach (MetadataColumn right in columns[target.Object.Id].OrderBy(item => item.Ordinal))
                {
                    if (!leftColumns.TryGetValue(right.Name, out MetadataColumn left))
                    {
                        continue;
                    }
                    // Returns 0 for identical type names and 1 for the same family (int against
                    // bigint); a negative result such as varchar against date skips the pair.
                    int compatibility = TypeCompatibility(left.TypeName, right.TypeName);
                    if (compatibility < 0)
                    {
                        continue;
                    }
                    string expression = Qualifier(source) + "." + DatabaseObjectCompletionService
                        .QuoteIdentifier(left.Name) + " = " + Qualifier(target) + "." +
                        DatabaseObjectCompletionService.QuoteIdentifier(right.Name);
                    if (seenNormalized.Add(expression))
                    {
                        suggestions.Add(new JoinConditionSuggestion(expression,
                            compatibility == 0 ? UiText.Get("Completion.ExactType") : UiText.Get("Completion.CompatibleType"),
                            compatibility == 0 ? JoinConditionSuggestionKind.ExactColumn : JoinConditionSuggestionKind.CompatibleColumn,
                            source.Order, right.Ordinal));
                    }
                }
            }

            // Sorts by Kind's declared order, then later sources first (higher SourceOrder, nearer
            // the JOIN), then column ordinal. Case-insensitive text comes next and ordinal text
            // settles the last ties.
            var ordered = suggestions.OrderBy(item => item.Kind).ThenByDescending(item => item.SourceOrder)
                .ThenBy(item => item.ColumnOrder).ThenBy(item => item.InsertText, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.InsertText, StringComparer.Ordinal).ToArray();
            return new JoinConditionCompletionResult(tokenStart, tokenLength, ordered,
                new JoinConditionCompletionDiagnostics(true, visible.Length,
                    ordered.Count(item => item.Kind == JoinConditionSuggestionKind.ForeignKey),
                    ordered.Count(item => item.Kind != JoinConditionSuggestionKind.ForeignKey), lazyRequests));
        }

        /// <summary>
        /// Drops the first visible binding when it is a bare name with no alias, schema, database
        /// or server that equals the token after the last UPDATE before ON. The three-source guard
        /// keeps at least two sources after removal.
        /// </summary>
        private static SqlTableSourceBinding[] ExcludeUpdateTargetBinding(
            string text, int onPosition, SqlTableSourceBinding[] visible)
        {
            if (visible.Length < 3)
            {
                return visible;
            }
            SqlTableSourceBinding target = visible[0];
            if (!string.IsNullOrWhiteSpace(target.Alias) || !string.IsNullOrWhiteSpace(target.SchemaName) ||
                !string.IsNullOrWhiteSpace(target.DatabaseName) || !string.IsNullOrWhiteSpace(target.ServerName))
            {
                return visible;
            }
            var prefix = SignificantTokens(text.Substring(0, onPosition));
            int update = FindLast(prefix, "UPDATE");
            if (update < 0 || update + 1 >= prefix.Count ||
                !string.Equals(prefix[update + 1].Text, target.ObjectName, StringComparison.OrdinalIgnoreCase))
            {
                return visible;
            }
            return visible.Skip(1).ToArray();
        }

        /// <summary>
        /// Outputs default to an empty span at the caret, so callers still get a usable span when
        /// detection fails.
        /// </summary>
        private static bool TryDetectConditionContext(
            string text,
            int caretPosition,
            out int tokenStart,
            out int tokenLength,
            out int onPosition)
        {
            tokenStart = caretPosition;
            tokenLength = 0;
            onPosition = caretPosition;
            if (text == null || caretPosition < 0 || caretPosition > text.Length)
            {
                return false;
            }

            SqlFastScanResult context = SqlLexicalContextScanner.Scan(text, caretPosition);
            if (!context.IsCompletionAllowed || context.IsAfterAliasDot)
            {
                return false;
            }
            // Walks back over token characters to the start of the current word; for "ON cu|" the
            // start moves back two and tokenLength becomes 2.
            while (tokenStart > 0 && CompletionTokenLocator.IsTokenCharacter(text[tokenStart - 1]))
            {
                tokenStart--;
            }
            tokenLength = caretPosition - tokenStart;
            var prefix = SignificantTokens(text.Substring(0, tokenStart));
            if (prefix.Count == 0 || !EqualsToken(prefix[prefix.Count - 1], "ON"))
            {
                return false;
            }
            // The JOIN is searched for without the ON itself; another ON or semicolon between them
            // means this ON belongs to an earlier join.
            int joinIndex = FindLast(prefix.Take(prefix.Count - 1).ToList(), "JOIN");
            if (joinIndex < 0)
            {
                return false;
            }
            for (int index = joinIndex + 1; index < prefix.Count - 1; index++)
            {
                if (EqualsToken(prefix[index], "ON") || prefix[index].Text == ";")
                {
                    return false;
                }
            }
            // onPosition is the ON keyword's offset, used as the scope point for visible sources.
            onPosition = prefix[prefix.Count - 1].Offset;
            return true;
        }

        /// <summary>
        /// Tokenizes with the ScriptDom T-SQL 160 parser with quoted identifiers on, discarding
        /// tokenizer errors. Whitespace, comments and end of file are dropped; offsets stay valid
        /// in the full text because each substring starts at 0.
        /// </summary>
        private static List<LexToken> SignificantTokens(string text)
        {
            var parser = new TSql160Parser(true);
            IList<TSqlParserToken> tokens;
            using (var reader = new StringReader(text))
            {
                tokens = parser.GetTokenStream(reader, out _);
            }
            return tokens.Where(item => item.TokenType != TSqlTokenType.WhiteSpace &&
                item.TokenType != TSqlTokenType.MultilineComment &&
                item.TokenType != TSqlTokenType.SingleLineComment && item.TokenType != TSqlTokenType.EndOfFile)
                .Select(item => new LexToken(item.Text ?? string.Empty, item.Offset)).ToList();
        }

        /// <summary>
        /// Scans backward and stops at a semicolon or GO, so a keyword from an earlier statement or
        /// batch is never found; returns -1 when there is no match.
        /// </summary>
        private static int FindLast(IReadOnlyList<LexToken> tokens, string value)
        {
            for (int index = tokens.Count - 1; index >= 0; index--)
            {
                if (EqualsToken(tokens[index], value))
                {
                    return index;
                }
                if (tokens[index].Text == ";" || EqualsToken(tokens[index], "GO"))
                {
                    break;
                }
            }
            return -1;
        }

        private static bool EqualsToken(LexToken token, string value)
        {
            return string.Equals(token.Text, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Orients each column pair so the earlier source stays on the left whichever side holds
        /// the key; composite keys join with AND, e.g. "o.[A] = c.[A] AND o.[B] = c.[B]".
        /// </summary>
        private static string BuildForeignKeyExpression(
            ResolvedSource source,
            ResolvedSource target,
            MetadataForeignKeyRelationship relationship)
        {
            var parts = new List<string>();
            foreach (MetadataForeignKeyColumn pair in relationship.Columns)
            {
                string sourceColumn = relationship.ReferencingObjectId == source.Object.Id
                    ? pair.ReferencingColumnName : pair.ReferencedColumnName;
                string targetColumn = relationship.ReferencingObjectId == source.Object.Id
                    ? pair.ReferencedColumnName : pair.ReferencingColumnName;
                parts.Add(Qualifier(source) + "." + DatabaseObjectCompletionService.QuoteIdentifier(sourceColumn) +
                    " = " + Qualifier(target) + "." +
                    DatabaseObjectCompletionService.QuoteIdentifier(targetColumn));
            }
            return string.Join(" AND ", parts);
        }

        /// <summary>
        /// Uses the alias when present, otherwise the object's name alone, without its schema.
        /// </summary>
        private static string Qualifier(ResolvedSource source)
        {
            return DatabaseObjectCompletionService.QuoteIdentifier(string.IsNullOrWhiteSpace(source.Binding.Alias)
                ? source.Object.Name : source.Binding.Alias);
        }

        /// <summary>
        /// A relationship matches in either direction between the two object ids.
        /// </summary>
        private static bool Connects(MetadataForeignKeyRelationship relationship, int left, int right)
        {
            return (relationship.ReferencingObjectId == left && relationship.ReferencedObjectId == right) ||
                (relationship.ReferencingObjectId == right && relationship.ReferencedObjectId == left);
        }

        private static int TypeCompatibility(string left, string right)
        {
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            string leftFamily = SafeFamily(left);
            string rightFamily = SafeFamily(right);
            return leftFamily.Length > 0 && string.Equals(leftFamily, rightFamily, StringComparison.Ordinal) ? 1 : -1;
        }

        /// <summary>
        /// Only integer, exact-numeric and character types form families; any other type maps to
        /// empty and matches nothing but an identical type name.
        /// </summary>
        private static string SafeFamily(string value)
        {
            switch ((value ?? string.Empty).ToLowerInvariant())
            {
                case "tinyint":
                case "smallint":
                case "int":
                case "bigint":
                    return "integer";
                case "decimal":
                case "numeric":
                    return "exact-numeric";
                case "varchar":
                case "nvarchar":
                case "char":
                case "nchar":
                    return "character";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Needs a usable snapshot for the same tab and connection version as the expected context,
        /// with its "objects" section not reported unavailable.
        /// </summary>
        private static bool IsSafeSnapshot(MetadataSnapshot snapshot, EditorContextStamp expectedContext)
        {
            return snapshot != null && expectedContext != null &&
                   snapshot.State != MetadataLoadState.Unavailable &&
                   string.Equals(snapshot.ContextStamp.TabId, expectedContext.TabId, StringComparison.Ordinal) &&
                   snapshot.ContextStamp.ConnectionVersion == expectedContext.ConnectionVersion &&
                   !snapshot.UnavailableSections.Any(section => string.Equals(section, "objects",
                       StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The expected context must carry this document version; either callback may be null, and
        /// a null one counts as current.
        /// </summary>
        private static bool IsCurrent(long documentVersion, EditorContextStamp expectedContext,
            Func<long, bool> isDocumentVersionCurrent, Func<EditorContextStamp, bool> isEditorContextCurrent)
        {
            return expectedContext != null && expectedContext.DocumentVersion == documentVersion &&
                   (isDocumentVersionCurrent == null || isDocumentVersionCurrent(documentVersion)) &&
                   (isEditorContextCurrent == null || isEditorContextCurrent(expectedContext));
        }

        /// <summary>
        /// The suggestion, foreign-key and lazy counts are zero; sourceCount shows how many sources
        /// had been seen before stopping.
        /// </summary>
        private static JoinConditionCompletionResult Empty(int start, int length, bool contextDetected, int sourceCount = 0)
        {
            return new JoinConditionCompletionResult(start, length, Array.Empty<JoinConditionSuggestion>(),
                new JoinConditionCompletionDiagnostics(contextDetected, sourceCount, 0, 0, 0));
        }

        /// <summary>
        /// Order is the source's index in the visible list; it is used as SourceOrder when sorting.
        /// </summary>
        private sealed class ResolvedSource
        {
            internal ResolvedSource(SqlTableSourceBinding binding, MetadataObject value, int order)
            {
                Binding = binding;
                Object = value;
                Order = order;
            }
            internal SqlTableSourceBinding Binding { get; }
            internal MetadataObject Object { get; }
            internal int Order { get; }
        }

        /// <summary>
        /// Token text with its character offset in the tokenized string.
        /// </summary>
        private sealed class LexToken
        {
            internal LexToken(string text, int offset)
            {
                Text = text;
                Offset = offset;
            }
            internal string Text { get; }
            internal int Offset { get; }
        }
    }
}
