/*
 * Holds the process-wide metrics and trace recorders that extension features write to and the
 * diagnostics report reads, together with the detailed-mode switch. Each recorder is a static
 * readonly instance created once with the class, so writers and the report share the same objects.
 * Detailed mode is private and reached only through four wrappers that pass the caller's timestamp
 * through unchanged.
 */
namespace SytaFen.SsmsExtension
{
    using System;
    using SytaFen.Core.Diagnostics;
    using SytaFen.SsmsExtension.DataScripting;
    using SytaFen.SsmsExtension.Metadata;
    using SytaFen.SsmsExtension.Navigation;

    internal static class DiagnosticsRuntime
    {
        internal static readonly DiagnosticMetrics Metrics = new DiagnosticMetrics();
        internal static readonly CompletionPipelineTrace CompletionPipeline = new CompletionPipelineTrace();
        internal static readonly CompletionSessionLifecycleTrace CompletionLifecycle = new CompletionSessionLifecycleTrace();
        internal static readonly MetadataPipelineTrace MetadataPipeline = new MetadataPipelineTrace();
        internal static readonly ColumnMetadataTrace ColumnMetadata = new ColumnMetadataTrace();
        internal static readonly DetailQueryTrace DetailQueries = new DetailQueryTrace();
        internal static readonly ProcedureQueryTrace ProcedureQuery = new ProcedureQueryTrace();
        internal static readonly ProcedureSignatureTrace ProcedureSignatures =
            new ProcedureSignatureTrace(ProcedureQuery);
        internal static readonly ActiveSqlEditorTrace MetadataRefreshEditor = new ActiveSqlEditorTrace();
        internal static readonly ProcedureCommitTrace ProcedureCommit = new ProcedureCommitTrace();
        internal static readonly ObjectNavigationTrace ObjectNavigation = new ObjectNavigationTrace();
        internal static readonly ObjectReferenceTrace ObjectReferences = new ObjectReferenceTrace();
        internal static readonly SmartJoinTrace SmartJoin = new SmartJoinTrace();
        private static readonly DiagnosticsDetailMode DetailMode = new DiagnosticsDetailMode();

        /// <summary>
        /// Callers pass the time in, so enabling the mode and later checks can use one consistent
        /// clock value.
        /// </summary>
        internal static void EnableDetailedMode(TimeSpan duration, DateTimeOffset now)
        {
            DetailMode.EnableTemporarily(duration, now);
        }

        internal static void DisableDetailedMode()
        {
            DetailMode.Disable();
        }

        internal static bool IsDetailed(DateTimeOffset now)
        {
            return DetailMode.IsDetailed(now);
        }

        internal static string DescribeDestination(DateTimeOffset now)
        {
            return DetailMode.DescribeDestination(now);
        }
    }
}
