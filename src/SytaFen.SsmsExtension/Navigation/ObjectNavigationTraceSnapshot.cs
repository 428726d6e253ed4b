/*
 * Plain property bag that mirrors every field ObjectNavigationTrace keeps. It serves both as the
 * trace's live record and as the detached copy that Snapshot returns and Format prints. Its
 * initializers set strings to none, the two validation labels to not-observed, numbers to 0 and
 * SQL error values to null, the same values RecordClick resets to.
 */
namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Copy returned by the trace so background
    /// mutations cannot race with formatting.
    /// </summary>
    internal sealed class ObjectNavigationTraceSnapshot
    {
        internal bool HoverDetected { get; set; }
        internal bool ModifierActive { get; set; }
        internal bool LexicalContextAccepted { get; set; }
        internal int MetadataMatchCount { get; set; }
        internal bool ObjectResolved { get; set; }
        internal string ObjectKind { get; set; } = "none";
        internal bool ConnectionVersionMatch { get; set; }
        internal bool DatabaseIdentityMatch { get; set; }
        internal bool ClickAccepted { get; set; }
        internal bool AcquisitionStarted { get; set; }
        internal string ScriptingPath { get; set; } = "none";
        internal bool AcquisitionCompleted { get; set; }
        internal bool EditorOpened { get; set; }
        /// <summary>
        /// Every Record method that sets this clamps it to 0 or above.
        /// </summary>
        internal long ElapsedMilliseconds { get; set; }
        internal string OperationStage { get; set; } = "none";
        internal string FailureStage { get; set; } = "none";
        internal string ExceptionType { get; set; } = "none";
        /// <summary>
        /// Always set together with OuterHResult by RecordFailure, so both hold the same value.
        /// </summary>
        internal int HResult { get; set; }
        internal string OuterExceptionType { get; set; } = "none";
        internal int OuterHResult { get; set; }
        internal string InnerExceptionType { get; set; } = "none";
        internal int InnerHResult { get; set; }
        internal int ExceptionDepth { get; set; }
        /// <summary>
        /// Null, printed as not-observed, means no SqlException property was read; 0 here would be
        /// a real value.
        /// </summary>
        internal int? SqlErrorNumber { get; set; }
        internal int? SqlErrorState { get; set; }
        internal int? SqlErrorClass { get; set; }
        /// <summary>
        /// 0 stands for no id; RecordHover stores any non-positive id as 0, and RecordClick leaves
        /// this unchanged.
        /// </summary>
        internal int ObjectId { get; set; }
        internal int ScriptFragmentCount { get; set; }
        internal int ScriptLength { get; set; }
        internal int BatchCount { get; set; }
        internal bool ParseSuccess { get; set; }
        internal int ParseErrorCount { get; set; }
        internal int CreateStatementCount { get; set; }
        internal int ModuleStatementCount { get; set; }
        internal int TopLevelModuleDeclarationCount { get; set; }
        internal int MatchingModuleDeclarationCount { get; set; }
        internal int NestedCreateStatementCount { get; set; }
        internal string MatchingModuleKind { get; set; } = "none";
        internal string DetectedObjectKind { get; set; } = "none";
        internal string ExpectedObjectKind { get; set; } = "none";
        internal bool ObjectKindMatch { get; set; }
        internal bool SchemaPresent { get; set; }
        internal bool SchemaMatch { get; set; }
        internal bool NameMatch { get; set; }
        internal bool CreateFormDetected { get; set; }
        internal bool AlterFormDetected { get; set; }
        internal int PrimaryObjectDeclarationCount { get; set; }
        internal int MatchingPrimaryObjectCount { get; set; }
        internal int AuxiliaryCreateCount { get; set; }
        internal int AuxiliaryAlterCount { get; set; }
        internal int UnrelatedPrimaryObjectCount { get; set; }
        /// <summary>
        /// These start as not-observed rather than none. That separates a run where validation
        /// never ran from one where it gave an empty label, which SafeLabel turns into none.
        /// </summary>
        internal string ValidationPolicy { get; set; } = "not-observed";
        internal string ValidationRejection { get; set; } = "not-observed";
    }
}
