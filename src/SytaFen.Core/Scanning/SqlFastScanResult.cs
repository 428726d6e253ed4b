/*
 * Holds one immutable result of a fast SQL scan at a position: the active and previous tokens, the
 * typed prefix, the lexical state, the statement and predicate-operand context, and whether the
 * position follows an alias and a dot. The constructor is internal, so only code in this assembly
 * creates it.
 */
namespace SytaFen.Core.Scanning
{
    public sealed class SqlFastScanResult
    {
        internal SqlFastScanResult(
            SqlScanToken activeToken,
            string prefix,
            SqlLexicalState lexicalState,
            SqlScanToken previousToken,
            SqlStatementContext statementContext,
            bool isColumnExpressionContext,
            SqlPredicateOperandState predicateOperandState,
            bool isAfterAliasDot,
            string alias)
        {
            ActiveToken = activeToken;
            Prefix = prefix;
            LexicalState = lexicalState;
            PreviousToken = previousToken;
            StatementContext = statementContext;
            IsColumnExpressionContext = isColumnExpressionContext;
            PredicateOperandState = predicateOperandState;
            IsAfterAliasDot = isAfterAliasDot;
            Alias = alias;
        }

        public SqlScanToken ActiveToken { get; }
        public string Prefix { get; }
        public SqlLexicalState LexicalState { get; }
        public SqlScanToken PreviousToken { get; }
        public SqlStatementContext StatementContext { get; }
        public bool IsColumnExpressionContext { get; }
        public SqlPredicateOperandState PredicateOperandState { get; }
        public bool IsAfterAliasDot { get; }
        public string Alias { get; }
        /// <summary>
        /// Derived on each read. It is true only when the lexical state is Code, so every other
        /// lexical state turns completion off.
        /// </summary>
        public bool IsCompletionAllowed => LexicalState == SqlLexicalState.Code;
    }
}
