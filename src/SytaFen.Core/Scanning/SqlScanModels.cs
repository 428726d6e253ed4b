namespace SytaFen.Core.Scanning
{
    /// <summary>
    /// Lexical states the scanner moves between while it reads SQL text.
    /// </summary>
    public enum SqlLexicalState { Code, LineComment, BlockComment, StringLiteral, BracketedIdentifier, QuotedIdentifier }
    public enum SqlTokenKind { Identifier, Number, Literal, Symbol }

    // The extension reads some contexts under other names; those names share the scanner's values.
    public enum SqlStatementContext
    {
        General,
        SelectList,
        TableSource,
        UpdateTarget,
        InsertTarget,
        ExecuteTarget,
        CommonTableExpression,
        OrderByExpression,
        /// <summary>
        /// These aliases share the values of earlier members, so they cannot be told apart at
        /// runtime, a switch cannot list both names, and ToString may print either name.
        /// </summary>
        Unknown = General,
        Select = SelectList,
        TableReference = TableSource,
        OrderByClause = OrderByExpression,
        StoredProcedureParameter = ExecuteTarget
    }

    public enum SqlPredicateOperandState
    {
        NotApplicable,
        Expected,
        ExpectedComparisonValue,
        Prefix,
        Continuation,
        Complete,
        /// <summary>
        /// ColumnExpected and OperatorBoundary both equal Expected and cannot be told apart from
        /// each other at runtime.
        /// </summary>
        ColumnExpected = Expected,
        OperatorBoundary = Expected,
        ComparisonValue = ExpectedComparisonValue,
        OperandPrefix = Prefix
    }
}
