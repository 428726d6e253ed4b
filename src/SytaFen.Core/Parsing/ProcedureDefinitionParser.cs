/*
 * Extracts a stored procedure's schema, name and parameter list from T-SQL text with ScriptDom,
 * without analysing the procedure body. ProcedureDefinitionParser.TryParse parses the whole text
 * and lets a private visitor gather CREATE, ALTER and CREATE OR ALTER procedure statements. It
 * succeeds only when exactly one such statement is found and every parameter can be read. Each
 * parameter becomes a ParsedProcedureParameter whose default is the raw source text of its default
 * value, and the results are bundled into an immutable ParsedProcedureDefinition.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SytaFen.Core.Parsing;

/// <summary>Parameter-only ScriptDom extraction for stored-procedure source or catalog definitions.</summary>
public sealed class ParsedProcedureParameter
{
    internal ParsedProcedureParameter(string name, string? defaultExpression)
    {
        Name = name;
        DefaultExpression = defaultExpression;
    }

    public string Name { get; }
    /// <summary>
    /// Derived rather than stored, so a parameter has a default exactly when a default text was
    /// captured. TryParse requires a positive fragment length, so it never stores an empty string
    /// here.
    /// </summary>
    public bool HasDefault => DefaultExpression is not null;
    public string? DefaultExpression { get; }
}

public sealed class ParsedProcedureDefinition
{
    internal ParsedProcedureDefinition(string? schemaName, string procedureName, IEnumerable<ParsedProcedureParameter> parameters)
    {
        // A procedure named without a schema gets an empty SchemaName, never null.
        SchemaName = schemaName ?? string.Empty;
        ProcedureName = procedureName;
        // The sequence is copied into a new list before wrapping, so later changes to the caller's
        // collection do not show through Parameters.
        Parameters = new ReadOnlyCollection<ParsedProcedureParameter>(new List<ParsedProcedureParameter>(parameters));
    }

    public string SchemaName { get; }
    public string ProcedureName { get; }
    public IReadOnlyList<ParsedProcedureParameter> Parameters { get; }
}

public sealed class ProcedureDefinitionParser
{
    /// <summary>
    /// Every rejection path returns false and leaves definition null; whitespace-only or null text
    /// is rejected before ScriptDom runs.
    /// </summary>
    public bool TryParse(string? text, out ParsedProcedureDefinition? definition)
    {
        definition = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // With quoted identifiers on, double-quoted text is read as an identifier, not as a string
        // literal.
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        TSqlFragment fragment;
        IList<ParseError> errors;
        using (var reader = new StringReader(text))
            fragment = parser.Parse(reader, out errors);
        // Any parse error rejects the text, even when ScriptDom still produced a fragment.
        if (fragment is null || errors is null || errors.Count != 0)
            return false;

        var visitor = new ProcedureVisitor();
        fragment.Accept(visitor);
        // Zero statements, or a script that defines two procedures, both fail here.
        if (visitor.Statements.Count != 1)
            return false;

        var body = visitor.Statements[0];
        // The cast yields null for any body that isn't a ProcedureStatementBody, and a missing
        // base name also rejects the text.
        var reference = (body as ProcedureStatementBody)?.ProcedureReference?.Name;
        if (reference?.BaseIdentifier is null)
            return false;

        var parameters = new List<ParsedProcedureParameter>(body.Parameters.Count);
        foreach (var parameter in body.Parameters)
        {
            if (parameter?.VariableName is null)
                return false;

            string? defaultExpression = null;
            if (parameter.Value is not null)
            {
                // The default's offsets are checked against the text before slicing; text is known
                // non-null because blank input returned earlier.
                if (parameter.Value.StartOffset < 0 || parameter.Value.FragmentLength <= 0 ||
                    parameter.Value.StartOffset + parameter.Value.FragmentLength > text!.Length)
                    return false;

                // The default is kept as written in the source, not re-rendered, e.g. "@name
                // nvarchar(20) = N'a'" yields "N'a'" and "@top int = 10" yields "10".
                defaultExpression = text.Substring(parameter.Value.StartOffset, parameter.Value.FragmentLength);
            }

            parameters.Add(new ParsedProcedureParameter(parameter.VariableName.Value, defaultExpression));
        }

        definition = new ParsedProcedureDefinition(reference.SchemaIdentifier?.Value, reference.BaseIdentifier.Value, parameters);
        return true;
    }

    /// <summary>
    /// The overrides never call the base ExplicitVisit, so the walk records each procedure
    /// statement but does not descend into its body.
    /// </summary>
    private sealed class ProcedureVisitor : TSqlFragmentVisitor
    {
        internal List<ProcedureStatementBodyBase> Statements { get; } = new();

        public override void ExplicitVisit(CreateProcedureStatement node) => Statements.Add(node);
        public override void ExplicitVisit(AlterProcedureStatement node) => Statements.Add(node);
        public override void ExplicitVisit(CreateOrAlterProcedureStatement node) => Statements.Add(node);
    }
}
