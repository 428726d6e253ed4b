/*
 * Holds one mutable diagnostic record of the latest navigation under a single lock, and hover,
 * click, acquisition, validation and failure calls overwrite it field by field. RecordClick resets
 * everything except the hover fields, so each attempt starts from defaults but still shows the
 * hover that led to it. Snapshot hands out a detached copy, and Format turns a copy into fixed
 * key=value lines. In that output every string passes through SafeLabel and every number through
 * the invariant culture. Exceptions are reduced to type names, HResults and chain depth, plus
 * number, state and class for exceptions whose type is named SqlException.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Safe, latest-only diagnostic state. It records phases,
    /// booleans, counts, type names, and numeric HResult values only. SQL text,
    /// metadata rows, object names, definition text, parameters, and arbitrary
    /// exception messages never enter this model.
    /// </summary>
    internal sealed class ObjectNavigationTrace
    {
        /// <summary>
        /// Every read and write of current takes this lock, so a Snapshot never sees a half-applied
        /// Record call.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// The single latest-only record; each Record method overwrites fields in place and no
        /// history is kept.
        /// </summary>
        private ObjectNavigationTraceSnapshot current =
            new ObjectNavigationTraceSnapshot();

        /// <summary>
        /// Touches only hover fields and ObjectId; acquisition fields from an earlier attempt stay
        /// until the next RecordClick.
        /// </summary>
        internal void RecordHover(
            bool hoverDetected,
            bool modifierActive,
            bool lexicalContextAccepted,
            int metadataMatchCount,
            bool objectResolved,
            MetadataObjectKind? objectKind,
            bool connectionVersionMatch,
            int objectId = 0)
        {
            lock (gate)
            {
                current.HoverDetected = hoverDetected;
                current.ModifierActive = modifierActive;
                current.LexicalContextAccepted = lexicalContextAccepted;
                // A negative count is stored as 0, and an objectId of 0 or below is stored as 0,
                // which is also the value when the argument is omitted.
                current.MetadataMatchCount = Math.Max(0, metadataMatchCount);
                current.ObjectResolved = objectResolved;
                // A missing kind is stored as none; a present one is stored as the enum member's
                // name.
                current.ObjectKind = objectKind.HasValue
                    ? objectKind.Value.ToString()
                    : "none";
                current.ConnectionVersionMatch = connectionVersionMatch;
                current.ObjectId = objectId > 0 ? objectId : 0;
            }
        }

        /// <summary>
        /// Resets every acquisition, failure and validation field to the same defaults a new
        /// snapshot has. It leaves the hover fields and ObjectId alone, so a trace read after a
        /// click still shows what the hover resolved.
        /// </summary>
        internal void RecordClick(bool accepted)
        {
            lock (gate)
            {
                current.ClickAccepted = accepted;
                current.AcquisitionStarted = false;
                current.AcquisitionCompleted = false;
                current.EditorOpened = false;
                current.DatabaseIdentityMatch = false;
                current.ScriptingPath = "none";
                current.ElapsedMilliseconds = 0;
                current.OperationStage = "none";
                current.FailureStage = "none";
                current.ExceptionType = "none";
                current.HResult = 0;
                current.OuterExceptionType = "none";
                current.OuterHResult = 0;
                current.InnerExceptionType = "none";
                current.InnerHResult = 0;
                current.ExceptionDepth = 0;
                current.SqlErrorNumber = null;
                current.SqlErrorState = null;
                current.SqlErrorClass = null;
                current.ScriptFragmentCount = 0;
                current.ScriptLength = 0;
                current.BatchCount = 0;
                current.ParseSuccess = false;
                current.ParseErrorCount = 0;
                current.CreateStatementCount = 0;
                current.ModuleStatementCount = 0;
                current.TopLevelModuleDeclarationCount = 0;
                current.MatchingModuleDeclarationCount = 0;
                current.NestedCreateStatementCount = 0;
                current.MatchingModuleKind = "none";
                current.DetectedObjectKind = "none";
                current.ExpectedObjectKind = "none";
                current.ObjectKindMatch = false;
                current.SchemaPresent = false;
                current.SchemaMatch = false;
                current.NameMatch = false;
                current.CreateFormDetected = false;
                current.AlterFormDetected = false;
                current.PrimaryObjectDeclarationCount = 0;
                current.MatchingPrimaryObjectCount = 0;
                current.AuxiliaryCreateCount = 0;
                current.AuxiliaryAlterCount = 0;
                current.UnrelatedPrimaryObjectCount = 0;
                current.ValidationPolicy = "not-observed";
                current.ValidationRejection = "not-observed";
            }
        }

        internal void RecordAcquisitionStarted(string scriptingPath)
        {
            lock (gate)
            {
                current.AcquisitionStarted = true;
                current.ScriptingPath = SafeLabel(scriptingPath);
                // After this call the coordinator's general catch no longer reads none as the
                // stage, so early exceptions get a real label.
                current.OperationStage = "connection-source";
            }
        }

        internal void RecordOperationStage(string stage)
        {
            lock (gate)
            {
                // Cleaned like every other label; the coordinator sets editor-create here just
                // before opening the document.
                current.OperationStage = SafeLabel(stage);
            }
        }

        internal void RecordDatabaseIdentity(bool matched)
        {
            lock (gate)
            {
                current.DatabaseIdentityMatch = matched;
            }
        }

        /// <summary>
        /// Negative inputs are clamped to 0. RecordValidation also writes ScriptLength, so
        /// whichever of the two runs last wins.
        /// </summary>
        internal void RecordScriptStructure(
            int fragmentCount,
            int scriptLength)
        {
            lock (gate)
            {
                current.ScriptFragmentCount = Math.Max(0, fragmentCount);
                current.ScriptLength = Math.Max(0, scriptLength);
            }
        }

        /// <summary>
        /// Copies the validator's counts and flags as given, without clamping. String labels pass
        /// through SafeLabel, while ExpectedObjectKind is stored through the enum's ToString and
        /// cleaned only later by Format.
        /// </summary>
        internal void RecordValidation(
            ObjectDefinitionScriptValidationResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            lock (gate)
            {
                current.ScriptLength = result.ScriptLength;
                current.BatchCount = result.BatchCount;
                current.ParseSuccess = result.ParseSuccess;
                current.ParseErrorCount = result.ParseErrorCount;
                current.CreateStatementCount = result.CreateStatementCount;
                current.ModuleStatementCount =
                    result.ModuleStatementCount;
                current.TopLevelModuleDeclarationCount =
                    result.TopLevelModuleDeclarationCount;
                current.MatchingModuleDeclarationCount =
                    result.MatchingModuleDeclarationCount;
                current.NestedCreateStatementCount =
                    result.NestedCreateStatementCount;
                current.MatchingModuleKind =
                    SafeLabel(result.MatchingModuleKind);
                current.DetectedObjectKind =
                    SafeLabel(result.DetectedObjectKind);
                current.ExpectedObjectKind =
                    result.ExpectedObjectKind.ToString();
                current.ObjectKindMatch = result.ObjectKindMatch;
                current.SchemaPresent = result.SchemaPresent;
                current.SchemaMatch = result.SchemaMatch;
                current.NameMatch = result.NameMatch;
                current.CreateFormDetected = result.CreateFormDetected;
                current.AlterFormDetected = result.AlterFormDetected;
                current.PrimaryObjectDeclarationCount =
                    result.PrimaryObjectDeclarationCount;
                current.MatchingPrimaryObjectCount =
                    result.MatchingPrimaryObjectCount;
                current.AuxiliaryCreateCount = result.AuxiliaryCreateCount;
                current.AuxiliaryAlterCount = result.AuxiliaryAlterCount;
                current.UnrelatedPrimaryObjectCount =
                    result.UnrelatedPrimaryObjectCount;
                current.ValidationPolicy = SafeLabel(result.ValidationPolicy);
                current.ValidationRejection =
                    SafeLabel(result.Rejection);
            }
        }

        /// <summary>
        /// Records the final outcome: it marks acquisition completed and stores whether the editor
        /// opened. RecordAcquisitionCompleted sets the same completed flag without touching
        /// EditorOpened.
        /// </summary>
        internal void RecordCompleted(bool editorOpened, long elapsedMilliseconds)
        {
            lock (gate)
            {
                current.AcquisitionCompleted = true;
                current.EditorOpened = editorOpened;
                current.ElapsedMilliseconds = Math.Max(0, elapsedMilliseconds);
            }
        }

        internal void RecordAcquisitionCompleted(long elapsedMilliseconds)
        {
            lock (gate)
            {
                current.AcquisitionCompleted = true;
                current.ElapsedMilliseconds = Math.Max(0, elapsedMilliseconds);
            }
        }

        /// <summary>
        /// Writes one cleaned label to both OperationStage and FailureStage, so after a failure the
        /// current stage equals the failure stage. ExceptionType and HResult mirror the outer
        /// values. A null exception resets every exception field to none, 0 or null.
        /// </summary>
        internal void RecordFailure(
            string stage,
            Exception exception,
            long elapsedMilliseconds)
        {
            lock (gate)
            {
                var details = InspectException(exception);
                current.OperationStage = SafeLabel(stage);
                current.FailureStage = SafeLabel(stage);
                current.ExceptionType = details.OuterType;
                current.HResult = details.OuterHResult;
                current.OuterExceptionType = details.OuterType;
                current.OuterHResult = details.OuterHResult;
                current.InnerExceptionType = details.InnerType;
                current.InnerHResult = details.InnerHResult;
                current.ExceptionDepth = details.Depth;
                current.SqlErrorNumber = details.SqlErrorNumber;
                current.SqlErrorState = details.SqlErrorState;
                current.SqlErrorClass = details.SqlErrorClass;
                // Clamped like every other elapsed value, so a negative input is stored as 0.
                current.ElapsedMilliseconds = Math.Max(0, elapsedMilliseconds);
            }
        }

        /// <summary>
        /// Builds a new object on each call and copies every field under the lock, so callers can
        /// read or change the copy without affecting current. Strings are shared by reference,
        /// which is harmless because they are immutable.
        /// </summary>
        internal ObjectNavigationTraceSnapshot Snapshot()
        {
            lock (gate)
            {
                return new ObjectNavigationTraceSnapshot
                {
                    HoverDetected = current.HoverDetected,
                    ModifierActive = current.ModifierActive,
                    LexicalContextAccepted = current.LexicalContextAccepted,
                    MetadataMatchCount = current.MetadataMatchCount,
                    ObjectResolved = current.ObjectResolved,
                    ObjectKind = current.ObjectKind,
                    ConnectionVersionMatch = current.ConnectionVersionMatch,
                    DatabaseIdentityMatch = current.DatabaseIdentityMatch,
                    ClickAccepted = current.ClickAccepted,
                    AcquisitionStarted = current.AcquisitionStarted,
                    ScriptingPath = current.ScriptingPath,
                    AcquisitionCompleted = current.AcquisitionCompleted,
                    EditorOpened = current.EditorOpened,
                    ElapsedMilliseconds = current.ElapsedMilliseconds,
                    OperationStage = current.OperationStage,
                    FailureStage = current.FailureStage,
                    ExceptionType = current.ExceptionType,
                    HResult = current.HResult,
                    OuterExceptionType = current.OuterExceptionType,
                    OuterHResult = current.OuterHResult,
                    InnerExceptionType = current.InnerExceptionType,
                    InnerHResult = current.InnerHResult,
                    ExceptionDepth = current.ExceptionDepth,
                    SqlErrorNumber = current.SqlErrorNumber,
                    SqlErrorState = current.SqlErrorState,
                    SqlErrorClass = current.SqlErrorClass,
                    ObjectId = current.ObjectId,
                    ScriptFragmentCount = current.ScriptFragmentCount,
                    ScriptLength = current.ScriptLength,
                    BatchCount = current.BatchCount,
                    ParseSuccess = current.ParseSuccess,
                    ParseErrorCount = current.ParseErrorCount,
                    CreateStatementCount = current.CreateStatementCount,
                    ModuleStatementCount = current.ModuleStatementCount,
                    TopLevelModuleDeclarationCount =
                        current.TopLevelModuleDeclarationCount,
                    MatchingModuleDeclarationCount =
                        current.MatchingModuleDeclarationCount,
                    NestedCreateStatementCount =
                        current.NestedCreateStatementCount,
                    MatchingModuleKind = current.MatchingModuleKind,
                    DetectedObjectKind = current.DetectedObjectKind,
                    ExpectedObjectKind = current.ExpectedObjectKind,
                    ObjectKindMatch = current.ObjectKindMatch,
                    SchemaPresent = current.SchemaPresent,
                    SchemaMatch = current.SchemaMatch,
                    NameMatch = current.NameMatch,
                    CreateFormDetected = current.CreateFormDetected,
                    AlterFormDetected = current.AlterFormDetected,
                    PrimaryObjectDeclarationCount =
                        current.PrimaryObjectDeclarationCount,
                    MatchingPrimaryObjectCount =
                        current.MatchingPrimaryObjectCount,
                    AuxiliaryCreateCount =
                        current.AuxiliaryCreateCount,
                    AuxiliaryAlterCount =
                        current.AuxiliaryAlterCount,
                    UnrelatedPrimaryObjectCount =
                        current.UnrelatedPrimaryObjectCount,
                    ValidationPolicy = current.ValidationPolicy,
                    ValidationRejection = current.ValidationRejection
                };
            }
        }

        /// <summary>
        /// Emits a header and then one key=value line per field, in a fixed order. String fields go
        /// through SafeLabel again, so even a snapshot built outside this class prints only label
        /// characters. Numbers use the invariant culture, so the output does not depend on the
        /// thread's culture.
        /// </summary>
        internal static string Format(ObjectNavigationTraceSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            var text = new StringBuilder();
            text.AppendLine("Latest object navigation:");
            text.AppendLine("hover-detected=" + Lower(snapshot.HoverDetected));
            text.AppendLine("modifier-active=" + Lower(snapshot.ModifierActive));
            text.AppendLine(
                "lexical-context-accepted=" + Lower(snapshot.LexicalContextAccepted));
            text.AppendLine(
                "metadata-match-count=" +
                snapshot.MetadataMatchCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine("object-resolved=" + Lower(snapshot.ObjectResolved));
            text.AppendLine("object-kind=" + SafeLabel(snapshot.ObjectKind));
            text.AppendLine(
                "object-id=" +
                snapshot.ObjectId.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(
                "connection-version-match=" + Lower(snapshot.ConnectionVersionMatch));
            text.AppendLine(
                "database-identity-match=" +
                Lower(snapshot.DatabaseIdentityMatch));
            text.AppendLine("click-accepted=" + Lower(snapshot.ClickAccepted));
            text.AppendLine(
                "acquisition-started=" + Lower(snapshot.AcquisitionStarted));
            text.AppendLine("scripting-path=" + SafeLabel(snapshot.ScriptingPath));
            text.AppendLine(
                "acquisition-completed=" + Lower(snapshot.AcquisitionCompleted));
            text.AppendLine("editor-opened=" + Lower(snapshot.EditorOpened));
            text.AppendLine(
                "elapsed-ms=" +
                snapshot.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(
                "operation-stage=" + SafeLabel(snapshot.OperationStage));
            text.AppendLine("failure-stage=" + SafeLabel(snapshot.FailureStage));
            text.AppendLine("exception-type=" + SafeLabel(snapshot.ExceptionType));
            text.AppendLine("hresult=" + FormatHResult(snapshot.HResult));
            text.AppendLine(
                "outer-exception-type=" +
                SafeLabel(snapshot.OuterExceptionType));
            text.AppendLine(
                "outer-hresult=" + FormatHResult(snapshot.OuterHResult));
            text.AppendLine(
                "inner-exception-type=" +
                SafeLabel(snapshot.InnerExceptionType));
            text.AppendLine(
                "inner-hresult=" + FormatHResult(snapshot.InnerHResult));
            text.AppendLine(
                "exception-depth=" +
                snapshot.ExceptionDepth.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(
                "sql-error-number=" +
                FormatNullable(snapshot.SqlErrorNumber));
            text.AppendLine(
                "sql-error-state=" +
                FormatNullable(snapshot.SqlErrorState));
            text.AppendLine(
                "sql-error-class=" +
                FormatNullable(snapshot.SqlErrorClass));
            text.AppendLine(
                "script-fragment-count=" +
                snapshot.ScriptFragmentCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "script-length=" +
                snapshot.ScriptLength.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(
                "batch-count=" +
                snapshot.BatchCount.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("parse-success=" + Lower(snapshot.ParseSuccess));
            text.AppendLine(
                "parse-error-count=" +
                snapshot.ParseErrorCount.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(
                "create-statement-count=" +
                snapshot.CreateStatementCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "module-statement-count=" +
                snapshot.ModuleStatementCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "top-level-module-declaration-count=" +
                snapshot.TopLevelModuleDeclarationCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "matching-module-declaration-count=" +
                snapshot.MatchingModuleDeclarationCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "nested-create-statement-count=" +
                snapshot.NestedCreateStatementCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "matching-module-kind=" +
                SafeLabel(snapshot.MatchingModuleKind));
            text.AppendLine(
                "detected-object-kind=" +
                SafeLabel(snapshot.DetectedObjectKind));
            text.AppendLine(
                "expected-object-kind=" +
                SafeLabel(snapshot.ExpectedObjectKind));
            text.AppendLine("object-kind-match=" + Lower(snapshot.ObjectKindMatch));
            text.AppendLine("schema-present=" + Lower(snapshot.SchemaPresent));
            text.AppendLine("schema-match=" + Lower(snapshot.SchemaMatch));
            text.AppendLine("name-match=" + Lower(snapshot.NameMatch));
            text.AppendLine(
                "create-form-detected=" +
                Lower(snapshot.CreateFormDetected));
            text.AppendLine(
                "alter-form-detected=" +
                Lower(snapshot.AlterFormDetected));
            text.AppendLine(
                "primary-object-declaration-count=" +
                snapshot.PrimaryObjectDeclarationCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "matching-primary-object-count=" +
                snapshot.MatchingPrimaryObjectCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "auxiliary-create-count=" +
                snapshot.AuxiliaryCreateCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "auxiliary-alter-count=" +
                snapshot.AuxiliaryAlterCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "unrelated-primary-object-count=" +
                snapshot.UnrelatedPrimaryObjectCount.ToString(
                    CultureInfo.InvariantCulture));
            text.AppendLine(
                "validation-policy=" + SafeLabel(snapshot.ValidationPolicy));
            text.AppendLine(
                "validation-rejection=" +
                SafeLabel(snapshot.ValidationRejection));
            return text.ToString();
        }

        /// <summary>
        /// bool.ToString would give True and False; this keeps the output lowercase.
        /// </summary>
        private static string Lower(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Zero prints as none. Any other value prints as eight uppercase hex digits of its
        /// two's-complement bits, so -1 prints as 0xFFFFFFFF.
        /// </summary>
        private static string FormatHResult(int value)
        {
            return value == 0
                ? "none"
                : "0x" + value.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null means the value was never read and prints as not-observed, which keeps it distinct
        /// from a real 0.
        /// </summary>
        private static string FormatNullable(int? value)
        {
            return value.HasValue
                ? value.Value.ToString(CultureInfo.InvariantCulture)
                : "not-observed";
        }

        /// <summary>
        /// Walks the InnerException chain and visits at most 16 levels, so even a very long or
        /// cyclic chain ends. Outer is the exception passed in and innermost is the last one
        /// visited; an exception with no inner one is both, with depth 1. Example: a wrapper around
        /// a SqlException gives depth 2, the wrapper as outer type, the SqlException as innermost,
        /// and that exception's SQL values.
        /// </summary>
        private static ExceptionDetails InspectException(Exception exception)
        {
            if (exception == null)
            {
                return ExceptionDetails.Empty;
            }

            Exception outer = exception;
            Exception innermost = exception;
            var depth = 0;
            int? number = null;
            int? state = null;
            int? errorClass = null;
            for (Exception current = exception;
                current != null && depth < 16;
                current = current.InnerException)
            {
                depth++;
                innermost = current;
                // Each SqlException met overwrites all three SQL values, so the deepest one within
                // the 16 levels wins.
                TryReadSqlError(current, ref number, ref state, ref errorClass);
            }

            return new ExceptionDetails(
                outer.GetType().FullName,
                outer.HResult,
                innermost.GetType().FullName,
                innermost.HResult,
                depth,
                number,
                state,
                errorClass);
        }

        /// <summary>
        /// Immutable carrier for what InspectException gathered; a null type name, which
        /// Type.FullName can return, becomes none.
        /// </summary>
        private sealed class ExceptionDetails
        {
            /// <summary>
            /// Shared result for a null exception, with the same none, 0 and null values that
            /// RecordClick resets to.
            /// </summary>
            internal static readonly ExceptionDetails Empty = new ExceptionDetails(
                "none",
                0,
                "none",
                0,
                0,
                null,
                null,
                null);

            internal ExceptionDetails(
                string outerType,
                int outerHResult,
                string innerType,
                int innerHResult,
                int depth,
                int? sqlErrorNumber,
                int? sqlErrorState,
                int? sqlErrorClass)
            {
                OuterType = outerType ?? "none";
                OuterHResult = outerHResult;
                InnerType = innerType ?? "none";
                InnerHResult = innerHResult;
                Depth = depth;
                SqlErrorNumber = sqlErrorNumber;
                SqlErrorState = sqlErrorState;
                SqlErrorClass = sqlErrorClass;
            }

            internal string OuterType { get; }
            internal int OuterHResult { get; }
            internal string InnerType { get; }
            internal int InnerHResult { get; }
            internal int Depth { get; }
            internal int? SqlErrorNumber { get; }
            internal int? SqlErrorState { get; }
            internal int? SqlErrorClass { get; }
        }

        /// <summary>
        /// Matches on the simple type name only, so any exception type called SqlException is read
        /// whatever its namespace, without a compile-time reference to it. On a match all three
        /// values are replaced, with null for any property that cannot be read.
        /// </summary>
        private static void TryReadSqlError(
            Exception exception,
            ref int? number,
            ref int? state,
            ref int? errorClass)
        {
            if (exception == null ||
                !string.Equals(
                    exception.GetType().Name,
                    "SqlException",
                    StringComparison.Ordinal))
            {
                return;
            }

            number = ReadIntProperty(exception, "Number");
            state = ReadIntProperty(exception, "State");
            errorClass = ReadIntProperty(exception, "Class");
        }

        /// <summary>
        /// Looks up a public instance property by name and converts its value with Convert.ToInt32,
        /// so byte-typed values come through too. A missing property, a null value, or any
        /// exception during lookup, reading or conversion gives null.
        /// </summary>
        private static int? ReadIntProperty(object value, string propertyName)
        {
            try
            {
                var property = value.GetType().GetProperty(propertyName);
                var propertyValue = property?.GetValue(value);
                return propertyValue == null
                    ? (int?)null
                    : Convert.ToInt32(
                        propertyValue,
                        CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only letters, digits, hyphen, underscore and dot, drops everything else, and stops
        /// after 64 kept characters. Null input, whitespace-only input, or input with nothing left
        /// after filtering becomes none. Example: stale-context comes back unchanged, while editor
        /// open! becomes editoropen.
        /// </summary>
        private static string SafeLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "none";
            }

            // Capacity never exceeds 64, the most this loop ever appends.
            var safe = new StringBuilder(Math.Min(value.Length, 64));
            foreach (var character in value)
            {
                // The cap counts kept characters, not input characters, so dropped characters do
                // not use up any of the 64.
                if (safe.Length == 64)
                {
                    break;
                }

                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
                if (char.IsLetterOrDigit(character) ||
                    character == '-' ||
                    character == '_' ||
                    character == '.')
                {
                    safe.Append(character);
                }
            }

            return safe.Length == 0 ? "none" : safe.ToString();
        }
    }
}
