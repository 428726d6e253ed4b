/*
 * Tests cover go-to-object navigation. ObjectSearchService picks the procedure out of a snapshot,
 * and NavigateAsync builds an ObjectDefinitionNavigationCoordinator over an
 * SsmsObjectDefinitionScriptSource. That source opens its session through FakeBroker and scripts
 * through ReflectionSmoCreateScriptGenerator, which is pointed at the nested Smo* classes.
 * FakeEditor serves as publication guard, document opener and user notifier at once, recording
 * either the script it was asked to open or the failure stage it was told about. A mismatch
 * between the scripted object and the chosen target must end in a failure stage and no opened
 * document.
 */
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using SytaFen.SsmsExtension.Metadata;
using SytaFen.SsmsExtension.Navigation;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class GoToObjectJobTests
    {
        /// <summary>
        /// This is both the procedure text SmoProcedure returns and the text the success test
        /// expects to come back as ALTER.
        /// </summary>
        private const string CreateScript = "CREATE PROCEDURE [dbo].[GetCustomers] AS SELECT 1";

        // Search picks the procedure; the coordinator scripts it through the real script source and
        // SMO generator (over stand-in SMO types), validates it, turns CREATE into ALTER and opens it.
        [Fact]
        public async Task SearchedProcedureOpensAsAlterScript()
        {
            var stamp = new EditorContextStamp("tab", 1, 0, 1, 1);
            var snapshot = new MetadataSnapshot(stamp, MetadataLoadState.Available,
                new[] { new MetadataSchema(1, "dbo") },
                new[] { new MetadataObject(10, 1, "Customers", MetadataObjectKind.Table), new MetadataObject(20, 1, "GetCustomers", MetadataObjectKind.StoredProcedure) },
                new MetadataColumn[0], new MetadataParameter[0], new MetadataUserDefinedType[0]);

            // "getcust" matches GetCustomers but cannot match Customers, which lacks the "get"
            // part, so exactly one result is expected.
            var search = new ObjectSearchService().Search(snapshot, stamp, "getcust", CompletionMatchingMode.Smart);
            var match = Assert.Single(search.Matches);
            Assert.Equal("dbo.GetCustomers", match.DisplayName);

            var (outcome, editor) = await NavigateAsync(match.CreateNavigationTarget(), 20, CreateScript);

            Assert.Equal(ObjectNavigationOutcome.OpenedDefinition, outcome);
            // The opened script combines the two lines SmoProcedure.Script returns, separated by
            // GO, with CREATE turned into ALTER. CRLF is normalized to LF before comparing so the
            // assertion does not depend on line endings. A null Stage means no failure was
            // reported.
            Assert.Equal("SET ANSI_NULLS ON\nGO\nALTER PROCEDURE [dbo].[GetCustomers] AS SELECT 1\n", editor.Script.Replace("\r\n", "\n"));
            Assert.Null(editor.Stage);
        }

        // A scripted object whose id or name differs from the chosen one is never opened.
        [Theory]
        [InlineData(21, CreateScript, "object-id-validate")]
        [InlineData(20, "CREATE PROCEDURE [dbo].[GetOrders] AS SELECT 1", "script-validate")]
        public async Task MismatchedScriptIsNotOpened(int smoId, string script, string stage)
        {
            var target = ObjectDefinitionTarget.CreateExact(20, MetadataObjectKind.StoredProcedure, "dbo", "GetCustomers");

            var (outcome, editor) = await NavigateAsync(target, smoId, script);

            Assert.Equal(ObjectNavigationOutcome.Unavailable, outcome);
            Assert.Null(editor.Script);
            Assert.Equal(stage, editor.Stage);
        }

        /// <summary>
        /// One trace object is shared by the generator, the script source and the coordinator. The
        /// connection's database "Sales" is the only key SmoItems answers for Databases.
        /// FakeEditor.IsCurrentAsync always returns true, so the publication guard never blocks.
        /// </summary>
        private static async Task<(ObjectNavigationOutcome, FakeEditor)> NavigateAsync(ObjectDefinitionTarget target, int smoId, string script)
        {
            var trace = new ObjectNavigationTrace();
            var source = new SsmsObjectDefinitionScriptSource(
                new SsmsMetadataSessionAdapter(new FakeBroker(new SmoConnection { Procedure = new SmoProcedure { ID = smoId, Text = script } })),
                new ReflectionSmoCreateScriptGenerator(typeof(SmoServer), typeof(SmoOptions), trace),
                trace);
            var editor = new FakeEditor();
            var coordinator = new ObjectDefinitionNavigationCoordinator(source, editor, editor, trace);
            var request = new MetadataConnectionRequest(new EditorContextStamp("tab", 1, 0, 1, 1), ConnectionContextInfo.FromHostValues("srv", "Sales", "user"));
            var outcome = await coordinator.NavigateAsync(editor, request, target, 1, CancellationToken.None);
            return (outcome, editor);
        }

        private sealed class FakeBroker : ISsmsMetadataSessionBroker
        {
            private readonly SmoConnection owner;
            internal FakeBroker(SmoConnection owner) => this.owner = owner;
            /// <summary>
            /// Every session wraps the same SmoConnection, so the procedure's ID and Text come from
            /// what the test set up.
            /// </summary>
            public Task<ISsmsMetadataSession> OpenIsolatedSessionAsync(MetadataConnectionRequest request, CancellationToken cancellationToken) =>
                Task.FromResult<ISsmsMetadataSession>(new ReflectionMetadataQuerySession(request, new object(), owner));
        }

        private sealed class FakeEditor : IObjectNavigationPublicationGuard, IObjectDefinitionDocumentOpener, IObjectNavigationUserNotifier
        {
            /// <summary>
            /// Both stay null until OpenAsync or ShowUnavailableAsync sets one of them.
            /// </summary>
            internal string Script, Stage;
            public Task<bool> IsCurrentAsync(MetadataConnectionRequest request, int sourceDocumentVersion, CancellationToken cancellationToken) => Task.FromResult(true);
            public Task<ObjectDefinitionDocumentOpenResult> OpenAsync(MetadataConnectionRequest request, string script, CancellationToken cancellationToken)
            {
                Script = script;
                return Task.FromResult(ObjectDefinitionDocumentOpenResult.Success());
            }
            public Task ShowUnavailableAsync(string failureStage, CancellationToken cancellationToken)
            {
                Stage = failureStage;
                return Task.CompletedTask;
            }
        }

        // Stand-ins for the SMO members the reflection generator reaches.
        public sealed class SmoConnection { public SmoProcedure Procedure; }
        /// <summary>
        /// The database and procedure lookup chain is built once from the connection, with a single
        /// procedure behind both indexers.
        /// </summary>
        public sealed class SmoServer
        {
            public SmoServer(SmoConnection connection) => Databases = new SmoItems(new SmoDatabase { StoredProcedures = new SmoItems(connection.Procedure) });
            public SmoItems Databases { get; }
        }
        public sealed class SmoDatabase { public SmoItems StoredProcedures { get; set; } }
        public sealed class SmoItems
        {
            private readonly object item;
            public SmoItems(object item) => this.item = item;
            /// <summary>
            /// The single-key indexer answers only for "Sales", and the two-key indexer only for
            /// name "GetCustomers" with schema "dbo". Any other lookup gets null.
            /// </summary>
            public object this[string name] => name == "Sales" ? item : null;
            public object this[string name, string schema] => name == "GetCustomers" && schema == "dbo" ? item : null;
        }
        public sealed class SmoProcedure
        {
            public int ID { get; set; }
            /// <summary>
            /// TextMode starts true, and in that state Script returns null. The success test
            /// expects the "SET ANSI_NULLS ON" line, which appears only when TextMode is false, so
            /// the scripting path must have set it to false by the time Script runs.
            /// </summary>
            public bool TextMode { get; set; } = true;
            public string Text;
            public string[] Script(SmoOptions options) => TextMode ? null : new[] { "SET ANSI_NULLS ON", Text };
        }
        /// <summary>
        /// A plain property bag. Only settable bool properties are offered.
        /// </summary>
        public sealed class SmoOptions
        {
            public bool ScriptDrops { get; set; } public bool ScriptSchema { get; set; } public bool ScriptData { get; set; }
            public bool WithDependencies { get; set; } public bool IncludeIfNotExists { get; set; } public bool SchemaQualify { get; set; }
            public bool IncludeHeaders { get; set; } public bool DriAll { get; set; } public bool Indexes { get; set; }
            public bool Triggers { get; set; } public bool Permissions { get; set; } public bool ExtendedProperties { get; set; }
            public bool NoCommandTerminator { get; set; } public bool ScriptBatchTerminator { get; set; } public bool ScriptForCreateOrAlter { get; set; }
        }
    }
}
