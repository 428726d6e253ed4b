/*
 * Records, under a lock, how the latest attempt to locate an active SQL editor view went, and
 * renders that record as one diagnostic line. BeginAttempt replaces the record with a fresh one
 * marked attempted and "in-progress". The Record, Reject and Succeed calls then fill in fields of
 * that same record, so they land in the current attempt only if BeginAttempt ran first. Snapshot
 * copies the fields into an ActiveSqlEditorTraceSnapshot, and Format turns a snapshot into text in
 * which unset fields read "not-observed".
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.Diagnostics;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class ActiveSqlEditorTrace
    {
        /// <summary>
        /// Serializes every read and write of latest; because the record is mutable, Snapshot needs
        /// this lock to copy a consistent set of fields.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Starts with every field null, so a Snapshot taken before any attempt formats each field
        /// as not-observed.
        /// </summary>
        private MutableSnapshot latest = new MutableSnapshot();

        internal void BeginAttempt()
        {
            lock (this.gate)
            {
                // A new instance replaces the old one instead of clearing its fields, so values
                // seen in an earlier attempt never carry over. The reason reads "in-progress"
                // until Reject or Succeed overwrites it.
                this.latest = new MutableSnapshot
                {
                    Attempted = true,
                    RejectionReason = "in-progress",
                };
            }
        }

        internal void RecordFocusedView(bool found)
        {
            this.Update(value => value.FocusedViewFound = found);
        }

        internal void RecordLastActiveView(bool found)
        {
            this.Update(value => value.LastActiveViewFound = found);
        }

        internal void RecordView(
            string contentTypes,
            bool sqlSubjectBufferFound,
            bool sqlLanguageServiceMatch)
        {
            this.Update(value =>
            {
                // Blank or whitespace text is stored as "none", which keeps an observed but empty
                // list apart from null; Format shows null as not-observed.
                value.ContentTypes = string.IsNullOrWhiteSpace(contentTypes)
                    ? "none"
                    : DiagnosticTextSanitizer.Sanitize(contentTypes);
                value.SqlSubjectBufferFound = sqlSubjectBufferFound;
                value.SqlLanguageServiceMatch = sqlLanguageServiceMatch;
            });
        }

        internal void RecordConnectionContext(bool captured)
        {
            this.Update(value => value.ConnectionContextCaptured = captured);
        }

        internal void Reject(string reason)
        {
            // Any reason outside the fixed set is stored as "unknown".
            this.Update(value => value.RejectionReason = NormalizeReason(reason));
        }

        internal void Succeed()
        {
            this.Update(value => value.RejectionReason = "none");
        }

        internal ActiveSqlEditorTraceSnapshot Snapshot()
        {
            lock (this.gate)
            {
                return new ActiveSqlEditorTraceSnapshot(
                    this.latest.Attempted,
                    this.latest.FocusedViewFound,
                    this.latest.LastActiveViewFound,
                    this.latest.ContentTypes,
                    this.latest.SqlSubjectBufferFound,
                    this.latest.SqlLanguageServiceMatch,
                    this.latest.ConnectionContextCaptured,
                    this.latest.RejectionReason);
            }
        }

        /// <summary>
        /// Appends the fields in a fixed order and ends with a line terminator. For example, a
        /// snapshot taken before any attempt gives "attempted=not-observed" and "not-observed" for
        /// every other field, including rejection-reason.
        /// </summary>
        internal static string Format(ActiveSqlEditorTraceSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            return new System.Text.StringBuilder()
                .Append("Latest metadata refresh editor discovery: attempted=")
                .Append(FormatValue(snapshot.Attempted))
                .Append(", focused-view-found=")
                .Append(FormatValue(snapshot.FocusedViewFound))
                .Append(", last-active-view-found=")
                .Append(FormatValue(snapshot.LastActiveViewFound))
                .Append(", buffer-content-types=")
                .Append(FormatText(snapshot.ContentTypes))
                .Append(", sql-subject-buffer-found=")
                .Append(FormatValue(snapshot.SqlSubjectBufferFound))
                .Append(", sql-language-service-match=")
                .Append(FormatValue(snapshot.SqlLanguageServiceMatch))
                .Append(", connection-context-captured=")
                .Append(FormatValue(snapshot.ConnectionContextCaptured))
                .Append(", rejection-reason=")
                .Append(FormatText(snapshot.RejectionReason))
                .AppendLine()
                .ToString();
        }

        private void Update(Action<MutableSnapshot> update)
        {
            lock (this.gate)
            {
                update(this.latest);
            }
        }

        /// <summary>
        /// Only exact matches pass through. For example, "view-closed" is kept, while "View-Closed"
        /// or null falls to the default branch and becomes "unknown".
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            switch (reason)
            {
                case "none":
                case "text-manager-unavailable":
                case "active-view-unavailable":
                case "wpf-view-unavailable":
                case "view-closed":
                case "top-buffer-not-sql":
                case "connection-context-unavailable":
                case "exception":
                    return reason;
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Text is sanitized again at output, so the rejection reason also goes through the
        /// sanitizer alongside the content types.
        /// </summary>
        private static string FormatText(string value)
        {
            return value == null
                ? "not-observed"
                : DiagnosticTextSanitizer.Sanitize(value);
        }

        /// <summary>
        /// Maps the three states: null gives not-observed, true gives yes, false gives no.
        /// </summary>
        private static string FormatValue(bool? value)
        {
            return !value.HasValue
                ? "not-observed"
                : value.Value ? "yes" : "no";
        }

        /// <summary>
        /// A null field means the value was not observed during this attempt. Only the enclosing
        /// tracer touches this object, and always under gate.
        /// </summary>
        private sealed class MutableSnapshot
        {
            internal bool? Attempted;
            internal bool? FocusedViewFound;
            internal bool? LastActiveViewFound;
            internal string ContentTypes;
            internal bool? SqlSubjectBufferFound;
            internal bool? SqlLanguageServiceMatch;
            internal bool? ConnectionContextCaptured;
            internal string RejectionReason;
        }
    }
}
