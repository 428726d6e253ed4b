/*
 * Holds a fixed list of CREATE statement templates, each with one or more filter phrases.
 * GetMatches compares the typed filter text word by word against those phrases. It returns every
 * template with a matching phrase, plus the text the host should use to filter the list.
 * CreateTemplateRenderer calls GetMatches again to confirm that a chosen template still fits the
 * current text before building an edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaFen.Core.Creation
{
    public static class CreateTemplateCatalog
    {
        /// <summary>
        /// Template text always uses CRLF. Only the GO separator added by the renderer follows the
        /// document's newline style.
        /// </summary>
        private const string NewLine = "\r\n";

        /// <summary>
        /// Built once at type initialization. Each Define call parses the [[Name]] markers into
        /// placeholders, so invalid markup would throw from the static initializer. List order is
        /// also the order of the matches returned.
        /// </summary>
        private static readonly IReadOnlyList<CreateTemplateDefinition> Items = Array.AsReadOnly(new[]
        {
            Define(CreateTemplateKind.Table, "Create.Table", "Create.TableHelp", $"CREATE TABLE dbo.[[TableName]]{NewLine}({NewLine}    Id int IDENTITY(1, 1) NOT NULL PRIMARY KEY,{NewLine}    [[ColumnName]] nvarchar(100) NULL{NewLine});", "TABLE"),
            Define(CreateTemplateKind.StoredProcedure, "Create.Procedure", "Create.ProcedureHelp", $"CREATE PROCEDURE dbo.[[ProcedureName]]{NewLine}AS{NewLine}BEGIN{NewLine}    SET NOCOUNT ON;{NewLine}{NewLine}    -- TODO: Add procedure body.{NewLine}END;", "PROCEDURE", "PROC", "STORED PROCEDURE"),
            Define(CreateTemplateKind.View, "Create.View", "Create.ViewHelp", $"CREATE VIEW dbo.[[ViewName]]{NewLine}AS{NewLine}SELECT{NewLine}    *{NewLine}FROM dbo.[[SourceTable]];", "VIEW"),
            Define(CreateTemplateKind.ScalarFunction, "Create.Scalar", "Create.ScalarHelp", $"CREATE FUNCTION dbo.[[FunctionName]]{NewLine}({NewLine}    @[[ParameterName]] int{NewLine}){NewLine}RETURNS int{NewLine}AS{NewLine}BEGIN{NewLine}    -- TODO: Implement function body.{NewLine}{NewLine}    RETURN 0;{NewLine}END;", "FUNCTION SCALAR"),
            Define(CreateTemplateKind.InlineTableValuedFunction, "Create.InlineTvf", "Create.InlineTvfHelp", $"CREATE FUNCTION dbo.[[FunctionName]]{NewLine}({NewLine}    @[[ParameterName]] int{NewLine}){NewLine}RETURNS TABLE{NewLine}AS{NewLine}RETURN{NewLine}({NewLine}    SELECT{NewLine}        *{NewLine}    FROM dbo.[[SourceTable]]{NewLine});", "FUNCTION INLINE TABLE VALUED"),
            Define(CreateTemplateKind.MultiStatementTableValuedFunction, "Create.MultiTvf", "Create.MultiTvfHelp", $"CREATE FUNCTION dbo.[[FunctionName]]{NewLine}({NewLine}    @[[ParameterName]] int{NewLine}){NewLine}RETURNS @[[ResultName]] TABLE{NewLine}({NewLine}    [[ResultColumnName]] int{NewLine}){NewLine}AS{NewLine}BEGIN{NewLine}    -- TODO: Populate @ResultName.{NewLine}{NewLine}    RETURN;{NewLine}END;", "FUNCTION MULTI STATEMENT TABLE VALUED"),
            Define(CreateTemplateKind.DmlAfterTrigger, "Create.AfterTrigger", "Create.AfterTriggerHelp", $"CREATE TRIGGER dbo.[[TriggerName]]{NewLine}ON dbo.[[TableName]]{NewLine}AFTER INSERT, UPDATE, DELETE{NewLine}AS{NewLine}BEGIN{NewLine}    SET NOCOUNT ON;{NewLine}{NewLine}    -- TODO: Use inserted/deleted tables and implement trigger logic.{NewLine}END;", "TRIGGER DML AFTER", "TRIGGER AFTER"),
            Define(CreateTemplateKind.DmlInsteadOfTrigger, "Create.InsteadTrigger", "Create.InsteadTriggerHelp", $"CREATE TRIGGER dbo.[[TriggerName]]{NewLine}ON dbo.[[TableName]]{NewLine}INSTEAD OF INSERT, UPDATE, DELETE{NewLine}AS{NewLine}BEGIN{NewLine}    SET NOCOUNT ON;{NewLine}{NewLine}    -- TODO: Implement trigger logic.{NewLine}END;", "TRIGGER DML INSTEAD OF", "TRIGGER INSTEAD OF"),
            Define(CreateTemplateKind.DatabaseDdlTrigger, "Create.DdlTrigger", "Create.DdlTriggerHelp", $"CREATE TRIGGER [[TriggerName]]{NewLine}ON DATABASE{NewLine}FOR CREATE_TABLE, ALTER_TABLE, DROP_TABLE{NewLine}AS{NewLine}BEGIN{NewLine}    SET NOCOUNT ON;{NewLine}{NewLine}    -- TODO: Implement DDL trigger logic.{NewLine}END;", "TRIGGER DATABASE DDL", "TRIGGER DDL"),
            Define(CreateTemplateKind.Index, "Create.Index", "Create.IndexHelp", $"CREATE INDEX [[IX_TableName_ColumnName]]{NewLine}ON dbo.[[TableName]]{NewLine}({NewLine}    [[ColumnName]]{NewLine});", "INDEX"),
            Define(CreateTemplateKind.Sequence, "Create.Sequence", "Create.SequenceHelp", $"CREATE SEQUENCE dbo.[[SequenceName]]{NewLine}AS bigint{NewLine}START WITH 1{NewLine}INCREMENT BY 1;", "SEQUENCE"),
        });

        public static IReadOnlyList<CreateTemplateDefinition> Definitions => Items;

        public static IReadOnlyList<CreateTemplateMatch> GetMatches(CreateContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // A null or blank filter yields no words, and zero query words match every phrase, so
            // all eleven templates are returned.
            var queryWords = SplitWords(context.FilterText);
            var matches = new List<CreateTemplateMatch>();
            foreach (var definition in Items)
            {
                // Takes the first phrase, in declared order, that matches, so each template is
                // added at most once. For example, "sto" matches only "STORED PROCEDURE", while
                // "proc" already matches "PROCEDURE".
                var matchedPhrase = definition.FilterPhrases
                    .Select(SplitWords)
                    .FirstOrDefault(candidate => Matches(candidate, queryWords));
                if (matchedPhrase != null)
                {
                    matches.Add(new CreateTemplateMatch(definition, GetHostFilterText(context, matchedPhrase, queryWords.Length)));
                }
            }

            return matches.AsReadOnly();
        }

        private static CreateTemplateDefinition Define(
            CreateTemplateKind kind,
            string displayText,
            string description,
            string template,
            params string[] filterPhrases)
        {
            return CreateTemplateDefinition.FromMarkedTemplate(kind, displayText, description, template, filterPhrases);
        }

        /// <summary>
        /// Words are compared by position from the first word, as case-insensitive prefixes.
        /// Example: "fun sc" matches "FUNCTION SCALAR" but not "FUNCTION INLINE TABLE VALUED", and
        /// "tab" matches "TABLE" but not the inline function phrase.
        /// </summary>
        private static bool Matches(string[] phraseWords, string[] queryWords)
        {
            if (queryWords.Length > phraseWords.Length)
            {
                return false;
            }

            for (var index = 0; index < queryWords.Length; index++)
            {
                if (!phraseWords[index].StartsWith(queryWords[index], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Three cases. When the active word starts at the replacement start, the full phrase is
        /// prefixed with "CREATE ". With an empty active word, the words not yet typed are
        /// returned. Otherwise the phrase from the last typed word onward is returned. Example with
        /// "TRIGGER DML AFTER" and query "trigger dml": a trailing space gives "AFTER", and a caret
        /// inside "dml" gives "DML AFTER".
        /// </summary>
        private static string GetHostFilterText(CreateContext context, string[] phraseWords, int queryWordCount)
        {
            if (context.ActiveWordStart == context.ReplacementStart)
            {
                return "CREATE " + string.Join(" ", phraseWords);
            }

            if (context.ActiveWordLength == 0)
            {
                // Once the query covers every phrase word, the whole phrase is returned instead of
                // an empty string.
                return queryWordCount < phraseWords.Length
                    ? string.Join(" ", phraseWords.Skip(queryWordCount))
                    : string.Join(" ", phraseWords);
            }

            // Max guards the case of zero query words, where index -1 becomes 0 and the whole
            // phrase is returned.
            var replacementWordIndex = Math.Max(0, queryWordCount - 1);
            return string.Join(" ", phraseWords.Skip(replacementWordIndex));
        }

        /// <summary>
        /// Splits on spaces only, so tabs or line breaks stay inside a word and defeat prefix
        /// matching.
        /// </summary>
        private static string[] SplitWords(string value)
        {
            return (value ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
