/*
 * Drives the Core completion services in the order the completion source and its commit manager
 * call them. Each test starts a session state from the text and caret, checks which kinds of
 * completion that state permits, asks one service for suggestions against a fixed in-memory
 * metadata snapshot, then turns the chosen suggestion into a commit plan or an edit. Every test
 * shares one context stamp and the same snapshot contents: two tables linked by a foreign key on
 * CustomerId, and one stored procedure. Alias-column tests first parse the query through the
 * document analysis service.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Alteration;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Creation;
using SytaFen.Core.Language;
using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;
using SytaFen.Core.Scanning;
using Xunit;

namespace SytaFen.Core.Tests
{
    /// <summary>Jobs 3-7 and 9: the Core calls SytaFenCompletionSource and its commit manager make, in their order.</summary>
    public sealed class CompletionJobTests
    {
        /// <summary>
        /// One registry refresh for "tab-1" yields the stamp; the same stamp is built into
        /// Snapshot() and passed to each service call.
        /// </summary>
        private static readonly EditorContextStamp Stamp = new EditorContextRegistry()
            .Refresh("tab-1", 1, 0, ConnectionContextInfo.FromHostValues("srv", "Sales", "reader")).Stamp;
        /// <summary>
        /// Any object works as the buffer identity; the same instance goes to every commit plan and
        /// placeholder call, so a different object would be a different buffer.
        /// </summary>
        private static readonly object Buffer = new object();

        [Fact]
        public async Task Job3_ObjectAndAliasColumnSuggestionsThenCommitPlan()
        {
            const string text = "SELECT * FROM dbo.Ord";
            Assert.True(CompletionSessionState.TryStart(text, 1, text.Length, out var state));
            Assert.Equal(SqlStatementContext.TableSource, SqlLexicalContextScanner.Scan(text, text.Length).StatementContext);
            var objects = new DatabaseObjectCompletionService().GetSuggestions(
                text, text.Length, Snapshot(), Stamp, "dbo", false, false, CompletionMatchingMode.Smart);
            Assert.Equal("Orders", Assert.Single(objects.Suggestions).InsertText);

            state.SetAdditionalInsertTexts(objects.Suggestions.Select(item => item.InsertText));
            // The span comes from "SELECT * FROM dbo." being 18 characters, with "Ord" 3 long; the
            // plan replaces it with the suggested "Orders".
            Assert.True(state.TryCreateCommitPlan(Buffer, text, 1, text.Length, 18, 3, "Ord", "Orders", out var plan));
            Assert.Equal((18, 3, "Orders"), (plan.Edit.Start, plan.Edit.Length, plan.Edit.InsertText));
            // "Customers" was never registered through SetAdditionalInsertTexts, so no plan is
            // made for it.
            Assert.False(state.TryCreateCommitPlan(Buffer, text, 1, text.Length, 18, 3, "Ord", "Customers", out _));

            const string query = "SELECT o.Ord FROM dbo.Orders AS o";
            var analysis = new SqlDocumentAnalysisService(new ScriptDomSqlParser(), SystemAsyncDelay.Instance, TimeSpan.Zero);
            Assert.True(await analysis.UpdateDocumentAsync(query, 1, CancellationToken.None));
            // Caret 12 is the end of "SELECT o.Ord", so alias o resolves to Orders and "Ord"
            // filters its columns.
            var columns = await new AliasColumnCompletionService().GetSuggestionsAsync(
                query, 12, 1, analysis.CurrentSnapshot, Snapshot(), Stamp, _ => true, CancellationToken.None);
            // CustomerId is left out because it does not match "Ord"; the two matches keep their
            // column ordinal order, 1 then 3.
            Assert.Equal(new[] { "OrderId", "OrderDate" }, columns.Suggestions.Select(item => item.InsertText));
        }

        [Fact]
        public async Task Job4_SmartJoinFromForeignKeyAndOnCondition()
        {
            const string text = "SELECT * FROM dbo.Orders AS o JOIN Cu";
            Assert.True(CompletionSessionState.TryStart(text, 1, text.Length, out var state) && state.PermitsSmartJoin);
            var join = Assert.Single(new SmartJoinCompletionService().GetSuggestions(text, text.Length, 1, Snapshot(), Stamp, false).Suggestions);
            // "SELECT * FROM dbo.Orders AS o JOIN " is 35 characters, so the edit replaces exactly
            // the typed "Cu".
            Assert.Equal((35, 2), (join.Edit.Start, join.Edit.Length));
            Assert.StartsWith("dbo.Customers c", join.Edit.InsertText);
            // The foreign key from Orders to Customers supplies the ON columns, and the new table
            // gets the short alias c.
            Assert.EndsWith("ON c.CustomerId = o.CustomerId", join.Edit.InsertText);

            const string on = "SELECT * FROM dbo.Orders AS o JOIN dbo.Customers AS c ON ";
            Assert.True(CompletionSessionState.TryStart(on, 1, on.Length, out state) && state.PermitsJoinConditions);
            var conditions = await new JoinConditionCompletionService().GetSuggestionsAsync(
                on, on.Length, 1, Snapshot(), Stamp, _ => true, CancellationToken.None);
            // Here the first suggestion names the earlier source o first, unlike the join insert
            // text above.
            Assert.Equal("o.CustomerId = c.CustomerId", conditions.Suggestions[0].InsertText);
        }

        [Fact]
        public void Job5_UserSnippetExpandsAndTabWalksItsPlaceholders()
        {
            // The snippet catalog is static, so the finally block resets it to null and other
            // tests never see "updq".
            SqlUserSnippetCatalog.Update(new[] { new SqlUserSnippet { Shortcut = "updq", Title = "Update", Body = "UPDATE [[Target]] SET [[Col]] = 1;" } });
            try
            {
                // "SELECT 1;\n" is 10 characters, so the typed "upd" starts at 10 with length 3,
                // as the commit call below uses.
                const string text = "SELECT 1;\nupd";
                Assert.True(CompletionSessionState.TryStart(text, 1, text.Length, out var state) && state.PermitsSmartTemplates);
                var template = Assert.Single(new SmartTemplateCompletionService().GetSuggestions(text, text.Length, KeywordCaseStyle.Uppercase));
                Assert.Equal(SmartTemplateKind.UserDefined, template.Definition.Kind);
                state.SetAdditionalInsertTexts(new[] { template.InsertText });
                state.SetAdditionalEdits(new[] { new System.Collections.Generic.KeyValuePair<string, CompletionEdit>(template.InsertText, template.Edit) });
                Assert.True(state.TryCreateCommitPlan(Buffer, text, 1, text.Length, 10, 3, "upd", template.InsertText, out var plan));
                // The [[ ]] markers are stripped from the body and their names stay behind as
                // placeholder text.
                Assert.Equal("UPDATE Target SET Col = 1;", plan.Edit.InsertText);

                // After the edit (version 2): select "Target", type over it, Tab to "Col", Shift+Tab back, Esc.
                var session = new PlaceholderSession(Buffer, 2, 10 + plan.Edit.InsertText.Length, plan.GetAppliedPlaceholders());
                Assert.True(session.TryGetInitialSelection(out var first));
                // "Target" starts 7 characters into the insert, at 10 + 7 = 17, and is 6 long.
                Assert.Equal((17, 6), (first.Start, first.Length));
                // Moving from version 2 to 3, the 6 characters at 17 are replaced by 9 typed ones,
                // so later placeholders shift by 3.
                Assert.True(session.TryAcceptChange(Buffer, 2, 3, 17, 6, 9));
                Assert.True(session.TryNavigate(PlaceholderNavigation.Next, Buffer, 3, 26, out var second));
                // "Col" was at 10 + 18 = 28 and moves by the 3 extra characters to 31.
                Assert.Equal((31, 3), (second.Start, second.Length));
                Assert.True(session.TryNavigate(PlaceholderNavigation.Previous, Buffer, 3, 31, out first));
                // Going back restores the first placeholder at its grown length of 9, with the
                // caret at 31.
                Assert.Equal((17, 9), (first.Start, first.Length));
                // Escape returns no selection and ends the session, recording Escape as the
                // reason.
                Assert.False(session.TryNavigate(PlaceholderNavigation.Escape, Buffer, 3, 17, out _));
                Assert.Equal(PlaceholderTerminationReason.Escape, session.TerminationReason);
            }
            finally
            {
                SqlUserSnippetCatalog.Update(null);
            }
        }

        [Fact]
        public void Job6_CreateProcedureTemplateRenders()
        {
            const string text = "CREATE PROC";
            // "CREATE PROC" is 11 characters, which is why the edit below replaces the span 0 to
            // 11.
            Assert.True(CompletionSessionState.TryStart(text, 1, text.Length, out var state) && state.IsCreateAssistantContext);
            Assert.True(CreateContextDetector.TryDetect(text, text.Length, out var context));
            var definition = CreateTemplateCatalog.GetMatches(context).First().Definition;
            Assert.Equal(CreateTemplateKind.StoredProcedure, definition.Kind);

            Assert.Equal(CreateTemplateEditResult.Success, CreateTemplateRenderer.CreateEdit(text, text.Length, definition, out var edit));
            Assert.Equal((0, 11), (edit.Start, edit.Length));
            Assert.StartsWith("CREATE PROCEDURE dbo.ProcedureName", edit.InsertText);
            // Placeholder offsets are relative to InsertText, not to the document.
            Assert.Equal("ProcedureName", edit.InsertText.Substring(edit.Placeholders[0].Start, edit.Placeholders[0].Length));
        }

        [Fact]
        public void Job7_AlterProcedureSuggestionLoadsDefinitionAsAlterScript()
        {
            // "SELECT 1;" is 9 characters and "\nALTER PROCEDURE Get" is 20, the span the module
            // edit replaces.
            const string text = "SELECT 1;\nALTER PROCEDURE Get";
            Assert.True(CompletionSessionState.TryStart(text, 1, text.Length, out var state) && state.IsAlterAssistantContext);
            var suggestion = Assert.Single(new AlterAssistantService().GetSuggestions(
                text, text.Length, Snapshot(), Stamp, CompletionMatchingMode.Smart, KeywordCaseStyle.Uppercase).Suggestions);
            Assert.Equal("dbo.GetOrders", suggestion.InsertText);
            Assert.True(suggestion.RequiresDefinitionAcquisition);
            // The target carries the snapshot's object id for GetOrders, so its definition can be
            // fetched before committing.
            Assert.Equal(20, suggestion.Target.ObjectId);

            const string script = "ALTER PROCEDURE dbo.GetOrders AS SELECT 2;";
            Assert.True(AlterAssistantService.TryCreateModuleEdit(text, text.Length, suggestion.Target, script, out var edit));
            // The edit starts at 9, on the newline, so a GO line separates the earlier batch from
            // the loaded ALTER script.
            Assert.Equal((9, 20, "\nGO\n\n" + script), (edit.Start, edit.Length, edit.InsertText)); // ALTER must start its batch
            // A script naming a different procedure than the suggestion's target is refused.
            Assert.False(AlterAssistantService.TryCreateModuleEdit(text, text.Length, suggestion.Target,
                "ALTER PROCEDURE dbo.Other AS SELECT 2;", out _));
        }

        /// <summary>
        /// Each terminator is the index of the trailing space: 6 in "select " and 21 in the WHERE
        /// case, so the word just before it is the one recased.
        /// </summary>
        [Theory]
        [InlineData("select ", 6, KeywordCaseStyle.Uppercase, "SELECT")]
        [InlineData("SELECT * FROM t WHERE ", 21, KeywordCaseStyle.Lowercase, "where")]
        [InlineData("SELECT 'select ", 14, KeywordCaseStyle.Uppercase, null)]
        [InlineData("SELECT orders ", 13, KeywordCaseStyle.Uppercase, null)]
        [InlineData("select ", 6, KeywordCaseStyle.Preserve, null)]
        public void Job9_KeywordCasingOnlyRecasesKeywordsOutsideStrings(string text, int terminator, KeywordCaseStyle style, string expected)
        {
            CompletionEdit edit = null;
            // The edit starts null and is filled through ref; the call returns true exactly when a
            // recased text is expected.
            Assert.Equal(expected != null, new ManualKeywordCasingService().TryCreateEdit(text, terminator, style, ref edit));
            Assert.Equal(expected, edit?.InsertText);
        }

        [Theory]
        [InlineData("SELECT 'x' + 'FROM dbo.Ord")]
        [InlineData("SELECT 1 -- FROM dbo.Ord")]
        [InlineData("SELECT 1 /* FROM dbo.Ord")]
        [InlineData("DECLARE @Cus")]
        public void NoCompletionSessionInsideStringCommentOrNewVariableName(string text)
        {
            // A session is refused inside an open string, a line comment, an unclosed block
            // comment, or while a new variable is being declared.
            Assert.False(CompletionSessionState.TryStart(text, 1, text.Length, out _));
        }

        [Theory]
        [InlineData(CompletionMatchingMode.Smart, "dbo.GetOrders")]
        [InlineData(CompletionMatchingMode.PrefixOnly, "")]
        public void MatchingModeDecidesWhetherInnerWordsMatch(CompletionMatchingMode mode, string expected)
        {
            // "Ord" occurs only inside "GetOrders", so Smart mode matches it and PrefixOnly yields
            // nothing, which joins to "".
            const string text = "ALTER PROCEDURE Ord";
            var result = new AlterAssistantService().GetSuggestions(text, text.Length, Snapshot(), Stamp, mode, KeywordCaseStyle.Uppercase);
            Assert.Equal(expected, string.Join(",", result.Suggestions.Select(item => item.InsertText)));
        }

        [Fact]
        public async Task OrderByOffersDirectionAfterAColumnAndColumnsBeforeIt()
        {
            const string text = "SELECT * FROM dbo.Orders ORDER BY OrderId ";
            Assert.True(CompletionSessionState.TryStart(text, 1, text.Length, out var state) && state.PermitsOrderByDirection);
            Assert.True(ContextualKeywordCompletionService.IsOrderByDirectionContext(text, text.Length));
            Assert.Equal(new[] { "ASC", "DESC" }, new ContextualKeywordCompletionService()
                .GetOrderByDirectionSuggestions("", KeywordCaseStyle.Uppercase).Select(item => item.InsertText));

            const string columnText = "SELECT * FROM dbo.Orders ORDER BY ";
            // With no column after ORDER BY yet, this is not a direction context and the language
            // service offers columns such as OrderDate instead.
            Assert.False(ContextualKeywordCompletionService.IsOrderByDirectionContext(columnText, columnText.Length));
            var language = await new SqlLanguageCompletionService().GetSuggestionsAsync(
                columnText, columnText.Length, Snapshot(), null, CompletionOptions.Default, CancellationToken.None);
            Assert.Contains("OrderDate", language.Suggestions.Select(item => item.InsertText));
        }

        [Theory]
        [InlineData("SELECT * FROM dbo.Orders o ORDER BY o.De", SqlStatementContext.OrderByExpression)]
        [InlineData("SELECT * FROM (SELECT TOP 1 OrderId FROM dbo.Orders ORDER BY OrderId) x WHERE x.OrderId IN (1, ", SqlStatementContext.General)]
        public void OrderByContextEndsWithItsGroupAndKeepsQualifiedColumns(string text, SqlStatementContext expected)
        {
            // An alias-qualified column keeps the ORDER BY context, while an ORDER BY inside a
            // closed derived table no longer applies after its parenthesis.
            Assert.Equal(expected, SqlLexicalContextScanner.Scan(text, text.Length).StatementContext);
        }

        [Fact]
        public async Task AliasColumnsOfEverySourceInACommaSeparatedFromWhenTheQueryDoesNotParse()
        {
            // Caret 9 follows "o." with an empty prefix, and the result of the update is not
            // asserted because the query does not parse.
            const string query = "SELECT o. FROM dbo.Customers c, dbo.Orders o";
            var analysis = new SqlDocumentAnalysisService(new ScriptDomSqlParser(), SystemAsyncDelay.Instance, TimeSpan.Zero);
            await analysis.UpdateDocumentAsync(query, 1, CancellationToken.None);
            var columns = await new AliasColumnCompletionService().GetSuggestionsAsync(
                query, 9, 1, analysis.CurrentSnapshot, Snapshot(), Stamp, _ => true, CancellationToken.None);
            // Every column of Orders comes back in ordinal order, though Customers is listed first
            // in the FROM clause.
            Assert.Equal(new[] { "OrderId", "CustomerId", "OrderDate" }, columns.Suggestions.Select(item => item.InsertText));
        }

        [Fact]
        public async Task DisposeCancelsAnAnalysisThatIsStillWaiting()
        {
            // A one-minute wait on a delay that never ends alone keeps the update pending until
            // Dispose cancels it.
            var analysis = new SqlDocumentAnalysisService(new ScriptDomSqlParser(), new CancelOnlyDelay(), TimeSpan.FromMinutes(1));
            var pending = analysis.UpdateDocumentAsync("SELECT 1", 1, CancellationToken.None);

            // Dispose runs on a pool thread, so the cancelled delay finishes its awaiter there
            // rather than on the test thread.
            await Task.Run(() => analysis.Dispose());

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
        }

        // A delay that ends only by cancellation, finishing its awaiter on the cancelling thread as Task.Delay does on .NET Framework.
        private sealed class CancelOnlyDelay : IAsyncDelay
        {
            public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
            {
                var done = new TaskCompletionSource<bool>();
                // The task completes only when the token is cancelled, and then as cancelled with
                // that same token.
                cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));
                return done.Task;
            }
        }

        /// <summary>
        /// Each call builds a new snapshot from the same data under Stamp: objects 10 and 11 are
        /// tables in schema 1, and object 20 is the procedure Job7 expects.
        /// </summary>
        private static MetadataSnapshot Snapshot() => new MetadataSnapshot(Stamp, MetadataLoadState.Available,
            new[] { new MetadataSchema(1, "dbo") },
            new[]
            {
                new MetadataObject(10, 1, "Customers", MetadataObjectKind.Table),
                new MetadataObject(11, 1, "Orders", MetadataObjectKind.Table),
                new MetadataObject(20, 1, "GetOrders", MetadataObjectKind.StoredProcedure),
            },
            new[]
            {
                new MetadataColumn(10, 1, "CustomerId", "int", 4, 10, 0, false),
                new MetadataColumn(11, 1, "OrderId", "int", 4, 10, 0, false),
                new MetadataColumn(11, 2, "CustomerId", "int", 4, 10, 0, false),
                new MetadataColumn(11, 3, "OrderDate", "datetime", 8, 23, 3, false),
            },
            Array.Empty<MetadataParameter>(), Array.Empty<MetadataUserDefinedType>(),
            relationships: new[] { new MetadataForeignKeyRelationship(1, "FK_Orders_Customers", 11, 10,
                new[] { new MetadataForeignKeyColumn(1, "CustomerId", "CustomerId") }) });
    }
}
