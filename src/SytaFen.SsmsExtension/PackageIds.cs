/*
 * Identifiers for the package and its command set, with one numeric id per menu command. A command
 * is addressed by the pair of CommandSet and its id, as DiagnosticsCommand does when registering
 * its handlers.
 */
namespace SytaFen.SsmsExtension
{
    using System;

    internal static class PackageIds
    {
        internal const string PackageGuidString = "57a9c004-88a7-44a0-ae85-b9ced790f2f1";

        /// <summary>
        /// Also used by the diagnostics command as the GUID of its Output pane.
        /// </summary>
        internal static readonly Guid CommandSet = new Guid("23a7d647-ddd8-46ec-bc6f-16a1d23bd724");

        internal const int DiagnosticsCommand = 0x0100;
        internal const int MetadataRefreshCommand = 0x0101;
        internal const int DetailedDiagnosticsCommand = 0x0102;
        internal const int FormatSqlCommand = 0x0103;
        internal const int ExpandWildcardsCommand = 0x0104;
        internal const int GoToObjectCommand = 0x0105;
        internal const int FindReferencesCommand = 0x0106;
        internal const int RestoreLastSessionCommand = 0x0107;
        internal const int SaveSessionNowCommand = 0x0108;
        internal const int ClearSavedSessionCommand = 0x0109;
        internal const int ProductivityCommand = 0x010A;
        internal const int DataScriptCommand = 0x010B;
        internal const int GridInsertCommand = 0x010C;
        /// <summary>
        /// The sequence skips 0x010D; no constant here uses that value.
        /// </summary>
        internal const int GridDataScriptCommand = 0x010E;
        internal const int CodeSearchCommand = 0x010F;
        internal const int ObjectInspectorCommand = 0x0110;
        internal const int PerformanceCommand = 0x0111;
        internal const int GridInspectCommand = 0x0112;
        internal const int GridSummaryCommand = 0x0113;
    }
}
