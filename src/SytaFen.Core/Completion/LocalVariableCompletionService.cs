/*
 * Suggests local variables, procedure parameters and @@ system values at the caret in T-SQL text.
 * IsAvailableContext requires the lexical scanner to allow completion and the token before the
 * caret to start with '@', outside the variable-name part of a DECLARE. GetSuggestions then
 * locates the start of the current GO batch, parses only the text from there to the caret with
 * ScriptDom, and collects declarations with DeclarationVisitor. It keeps only declarations placed
 * before the token, takes the latest one for each name, and ranks them with
 * CompletionMatchingService. The result carries the replacement span so the caller can replace the
 * typed prefix.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Language;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    public sealed class LocalVariableCompletionService
    {
        /// <summary>
        /// Reports false instead of throwing on a null text or an out-of-range caret, so it can be
        /// called on any input.
        /// </summary>
        public static bool IsAvailableContext(string text, int caretPosition)
        {
            if (text == null || caretPosition < 0 || caretPosition > text.Length)
            {
                return false;
            }

            if (!SqlLexicalContextScanner.Scan(text, caretPosition).IsCompletionAllowed)
            {
                return false;
            }

            // Walks back over token characters to the start of the typed token. For "SELECT @co"
            // with the caret at 10, prefixStart stops at 7, which is the '@'.
            var prefixStart = caretPosition;
            while (prefixStart > 0 && CompletionTokenLocator.IsTokenCharacter(text[prefixStart - 1]))
            {
                prefixStart--;
            }

            // The token must be non-empty and begin with '@', and it must not be the name being
            // declared in a DECLARE.
            return prefixStart < caretPosition
                && text[prefixStart] == '@'
                && !DeclareCompletionContext.IsVariableNamePhase(text, caretPosition);
        }

        public LocalVariableCompletionResult GetSuggestions(
            string text,
            int caretPosition,
            CompletionMatchingMode matchingMode = CompletionMatchingMode.Smart)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            if (caretPosition < 0 || caretPosition > text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            }

            // The span is computed before the context check so that even the empty result reports
            // which text would be replaced.
            var start = caretPosition;
            while (start > 0 && CompletionTokenLocator.IsTokenCharacter(text[start - 1]))
            {
                start--;
            }

            var prefix = start < caretPosition
                ? text.Substring(start, caretPosition - start)
                : string.Empty;

            if (!IsAvailableContext(text, caretPosition))
            {
                return Empty(start, caretPosition - start);
            }

            // Only the current batch up to the caret is parsed, so declarations from earlier
            // batches or after the caret are never offered.
            var batchStart = FindCurrentBatchStart(text, caretPosition);
            var batchText = text.Substring(batchStart, caretPosition - batchStart);
            var parser = new TSql160Parser(initialQuotedIdentifiers: true);
            TSqlFragment fragment;
            using (var reader = new StringReader(batchText))
            {
                // Parse errors are discarded because the text usually ends mid-statement; the
                // fragment may be null, which the null-conditional Accept below tolerates.
                fragment = parser.Parse(reader, out _);
            }

            var visitor = new DeclarationVisitor(batchText);
            fragment?.Accept(visitor);
            // A "@@" prefix replaces all collected declarations with the fixed system names. Their
            // Start of 0 places them at the batch start for the position filter below.
            if (prefix.StartsWith("@@", StringComparison.Ordinal))
            {
                visitor.Declarations.Clear();
                var systemFunctions = new[]
                {
                    "@@ROWCOUNT", "@@TRANCOUNT", "@@ERROR", "@@IDENTITY", "@@SPID", "@@VERSION",
                    "@@SERVERNAME", "@@FETCH_STATUS", "@@NESTLEVEL", "@@PROCID", "@@OPTIONS",
                    "@@LANGUAGE", "@@DATEFIRST", "@@LOCK_TIMEOUT", "@@CURSOR_ROWS"
                };
                foreach (var name in systemFunctions)
                {
                    visitor.Declarations.Add(new Declaration(name, "system value", 0));
                }
            }

            // Declaration offsets are relative to batchText, so batchStart is added to compare
            // them with the token start; a batch at 100 with a declaration at offset 5 gives 105.
            // When a name is declared more than once, the latest declaration before the token
            // wins.
            var declarations = visitor.Declarations
                .Where(item => item.Start + batchStart < start)
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.Start).First())
                .ToArray();

            // Matches are ordered by match kind, then match position, then name, with an ordinal
            // tie-break so the order is deterministic.
            var suggestions = declarations
                .Select(item => new { Declaration = item, Match = CompletionMatchingService.Match(item.Name, prefix, matchingMode) })
                .Where(item => item.Match.IsMatch)
                .OrderBy(item => item.Match.Kind)
                .ThenBy(item => item.Match.Index)
                .ThenBy(item => item.Declaration.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Declaration.Name, StringComparer.Ordinal)
                .Select(item => new LocalVariableSuggestion(item.Declaration.Name, item.Declaration.TypeDisplay, item.Match))
                .ToArray();

            // DeclarationCount counts the distinct declarations visible before prefix matching,
            // not the number of suggestions.
            return new LocalVariableCompletionResult(start, caretPosition - start, declarations.Length, suggestions);
        }

        private static LocalVariableCompletionResult Empty(int start, int length)
        {
            return new LocalVariableCompletionResult(start, length, 0, Array.Empty<LocalVariableSuggestion>());
        }

        /// <summary>
        /// Tokenizes the text before the caret; the last GO token found sets the batch start, and 0
        /// is returned when there is no GO. The rest of the GO line is skipped, and then one CRLF,
        /// CR or LF: for "GO\r\nSELECT" the start moves 2, 3, 4.
        /// </summary>
        private static int FindCurrentBatchStart(string text, int caretPosition)
        {
            var prefix = text.Substring(0, caretPosition);
            var parser = new TSql160Parser(initialQuotedIdentifiers: true);
            IList<TSqlParserToken> tokens;
            using (var reader = new StringReader(prefix))
            {
                tokens = parser.GetTokenStream(reader, out _);
            }

            var batchStart = 0;
            foreach (var token in tokens)
            {
                if (token.TokenType != TSqlTokenType.Go)
                {
                    continue;
                }

                batchStart = token.Offset + (token.Text?.Length ?? 0);
                while (batchStart < prefix.Length && prefix[batchStart] != '\r' && prefix[batchStart] != '\n')
                {
                    batchStart++;
                }

                if (batchStart < prefix.Length && prefix[batchStart] == '\r')
                {
                    batchStart++;
                }
                if (batchStart < prefix.Length && prefix[batchStart] == '\n')
                {
                    batchStart++;
                }
            }

            return batchStart;
        }

        private sealed class DeclarationVisitor : TSqlFragmentVisitor
        {
            private readonly string batchText;

            internal List<Declaration> Declarations { get; } = new List<Declaration>();

            internal DeclarationVisitor(string batchText)
            {
                this.batchText = batchText;
            }

            /// <summary>
            /// Parameter types are rendered by SqlQueryModel.TypeName rather than taken from the
            /// source text.
            /// </summary>
            public override void ExplicitVisit(ProcedureParameter node)
            {
                if (node.VariableName != null && node.DataType != null)
                {
                    this.Declarations.Add(new Declaration(
                        node.VariableName.Value,
                        SqlQueryModel.TypeName(node.DataType),
                        node.StartOffset));
                }

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// The type is cut verbatim from the batch source; the bounds checks keep Substring
            /// from throwing when an incomplete parse yields a fragment with invalid offsets.
            /// </summary>
            public override void ExplicitVisit(DeclareVariableElement node)
            {
                var name = node.VariableName?.Value;
                var type = node.DataType;
                if (!string.IsNullOrWhiteSpace(name)
                    && type != null
                    && type.StartOffset >= 0
                    && type.FragmentLength > 0
                    && type.StartOffset <= this.batchText.Length - type.FragmentLength)
                {
                    this.Declarations.Add(new Declaration(
                        name,
                        this.batchText.Substring(type.StartOffset, type.FragmentLength).Trim(),
                        node.StartOffset));
                }

                base.ExplicitVisit(node);
            }
        }

        /// <summary>
        /// Start is an offset within the batch text, not within the full document.
        /// </summary>
        private sealed class Declaration
        {
            internal Declaration(string name, string typeDisplay, int start)
            {
                this.Name = name;
                this.TypeDisplay = typeDisplay;
                this.Start = start;
            }

            internal string Name { get; }

            internal string TypeDisplay { get; }

            internal int Start { get; }
        }
    }

    /// <summary>
    /// Snapshot of one completion request: the span to replace, the number of visible declarations,
    /// and the ranked suggestions copied into a read-only list.
    /// </summary>
    public sealed class LocalVariableCompletionResult
    {
        internal LocalVariableCompletionResult(
            int replacementStart,
            int replacementLength,
            int declarationCount,
            IEnumerable<LocalVariableSuggestion> suggestions)
        {
            this.ReplacementStart = replacementStart;
            this.ReplacementLength = replacementLength;
            this.DeclarationCount = declarationCount;
            this.Suggestions = new ReadOnlyCollection<LocalVariableSuggestion>(
                new List<LocalVariableSuggestion>(suggestions));
        }

        public int ReplacementStart { get; }

        public int ReplacementLength { get; }

        public int DeclarationCount { get; }

        public IReadOnlyList<LocalVariableSuggestion> Suggestions { get; }
    }

    public sealed class LocalVariableSuggestion
    {
        internal LocalVariableSuggestion(string name, string typeDisplay, CompletionMatch match)
        {
            this.Name = name;
            this.TypeDisplay = typeDisplay;
            this.Match = match;
        }

        public string Name { get; }

        public string TypeDisplay { get; }

        /// <summary>
        /// Four spaces separate the name from its type in the display text, while only the name is
        /// inserted.
        /// </summary>
        public string DisplayText => this.Name + "    " + this.TypeDisplay;

        public string InsertText => this.Name;

        public CompletionMatch Match { get; }
    }
}
