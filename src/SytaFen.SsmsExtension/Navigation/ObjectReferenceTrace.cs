/*
 * Collects diagnostics for the latest Find References run into one mutable snapshot that a lock
 * guards. Begin swaps in a fresh snapshot, and the Record methods, including the metadata observer
 * callback, fill in its fields as each stage happens. Snapshot hands out a field-by-field copy
 * taken under the lock. Format renders such a copy as invariant-culture key=value lines, with text
 * labels reduced to letters, digits, '-', '_' and '.'.
 */
using System;
using System.Globalization;
using System.Text;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Navigation
{
  internal sealed class ObjectReferenceTrace : IMetadataObjectReferenceAcquisitionObserver
  {
    /// <summary>
    /// Every read and write of current happens under this lock, and Begin replaces the object under
    /// the same lock, so no caller sees a half-reset snapshot.
    /// </summary>
    private readonly object gate = new object();
    private ObjectReferenceTraceSnapshot current =
      new ObjectReferenceTraceSnapshot();

    internal void Begin()
    {
      lock (gate)
      {
        current = new ObjectReferenceTraceSnapshot();
      }
    }

    internal void RecordTargetResolution(bool resolved, int objectId = 0)
    {
      lock (gate)
      {
        current.TargetResolved = resolved;
        // The id is kept only when resolution succeeded and the id is positive: resolved=true with
        // id 42 stores 42, while resolved=false with id 42, or resolved=true with id -3, stores 0.
        current.TargetObjectId = resolved && objectId > 0 ? objectId : 0;
      }
    }

    internal void RecordQueryExecuted()
    {
      lock (gate)
      {
        current.QueryExecuted = true;
      }
    }

    internal void RecordRowsRead(int count)
    {
      lock (gate)
      {
        // Negative counts clamp to 0, so rows-read never prints a negative number.
        current.RowsRead = Math.Max(0, count);
      }
    }

    internal void RecordFailure(string stage, Exception exception = null)
    {
      lock (gate)
      {
        current.AcquisitionSucceeded = false;
        current.FailureStage = SafeLabel(stage);
        // "none" stands in for a missing exception, so Format has a value to print instead of an
        // empty field.
        current.ExceptionType = exception?.GetType().FullName ?? "none";
        current.HResult = exception?.HResult ?? 0;
      }
    }

    public void RecordObjectReferenceAcquisition(
      MetadataConnectionRequest request,
      int objectId,
      MetadataObjectReferenceAcquisitionOutcome outcome,
      int? resultCount,
      long elapsedMilliseconds,
      Exception exception)
    {
      lock (gate)
      {
        // Elapsed time is stored for every outcome, including Entered, before the outcome is
        // examined.
        current.ElapsedMilliseconds = Math.Max(0, elapsedMilliseconds);
        // Entered only marks the start and returns early, leaving any failure fields from the same
        // run untouched.
        if (outcome == MetadataObjectReferenceAcquisitionOutcome.Entered)
        {
          current.AcquisitionStarted = true;
          return;
        }

        if (outcome == MetadataObjectReferenceAcquisitionOutcome.Succeeded)
        {
          // Success resets every failure field to its neutral value, so an earlier RecordFailure
          // in the same run does not linger in the output.
          current.AcquisitionSucceeded = true;
          current.UniqueReferenceCount = Math.Max(0, resultCount ?? 0);
          current.FailureStage = "none";
          current.ExceptionType = "none";
          current.HResult = 0;
          return;
        }

        // Every other outcome counts as a failure, and its stage label comes from OutcomeStage.
        current.AcquisitionSucceeded = false;
        current.FailureStage = OutcomeStage(outcome);
        current.ExceptionType = exception?.GetType().FullName ?? "none";
        current.HResult = exception?.HResult ?? 0;
      }
    }

    internal ObjectReferenceTraceSnapshot Snapshot()
    {
      lock (gate)
      {
        // Each field is copied into a new object, so later Record calls do not change a snapshot a
        // caller already holds.
        return new ObjectReferenceTraceSnapshot
        {
          TargetResolved = current.TargetResolved,
          TargetObjectId = current.TargetObjectId,
          AcquisitionStarted = current.AcquisitionStarted,
          QueryExecuted = current.QueryExecuted,
          RowsRead = current.RowsRead,
          UniqueReferenceCount = current.UniqueReferenceCount,
          AcquisitionSucceeded = current.AcquisitionSucceeded,
          ElapsedMilliseconds = current.ElapsedMilliseconds,
          FailureStage = current.FailureStage,
          ExceptionType = current.ExceptionType,
          HResult = current.HResult
        };
      }
    }

    internal static string Format(ObjectReferenceTraceSnapshot snapshot)
    {
      if (snapshot == null)
        throw new ArgumentNullException(nameof(snapshot));

      var builder = new StringBuilder();
      builder.AppendLine("Latest Find References:");
      builder.AppendLine("target-resolved=" + Lower(snapshot.TargetResolved));
      builder.AppendLine("target-object-id=" + snapshot.TargetObjectId.ToString(
        CultureInfo.InvariantCulture));
      builder.AppendLine("acquisition-started=" + Lower(snapshot.AcquisitionStarted));
      builder.AppendLine("query-executed=" + Lower(snapshot.QueryExecuted));
      builder.AppendLine("rows-read=" + snapshot.RowsRead.ToString(
        CultureInfo.InvariantCulture));
      builder.AppendLine("unique-reference-count=" + snapshot.UniqueReferenceCount
        .ToString(CultureInfo.InvariantCulture));
      builder.AppendLine("elapsed-ms=" + snapshot.ElapsedMilliseconds.ToString(
        CultureInfo.InvariantCulture));
      builder.AppendLine("failure-stage=" + SafeLabel(snapshot.FailureStage));
      builder.AppendLine("exception-type=" + SafeLabel(snapshot.ExceptionType));
      // A nonzero HResult prints as eight hex digits of its bit pattern: 255 becomes 0x000000FF
      // and -1 becomes 0xFFFFFFFF.
      builder.AppendLine("hresult=" + (snapshot.HResult == 0
        ? "none"
        : "0x" + snapshot.HResult.ToString("X8", CultureInfo.InvariantCulture)));
      return builder.ToString();
    }

    private static string OutcomeStage(MetadataObjectReferenceAcquisitionOutcome outcome)
    {
      switch (outcome)
      {
        case MetadataObjectReferenceAcquisitionOutcome.ProviderUnavailable:
          return "provider-unavailable";
        case MetadataObjectReferenceAcquisitionOutcome.ReturnedNull:
          return "returned-null";
        case MetadataObjectReferenceAcquisitionOutcome.InvalidResult:
          return "invalid-result";
        case MetadataObjectReferenceAcquisitionOutcome.TimedOut:
          return "timeout";
        case MetadataObjectReferenceAcquisitionOutcome.CallerCancelled:
          return "cancelled";
        case MetadataObjectReferenceAcquisitionOutcome.Faulted:
          return "provider-fault";
        default:
          // Entered, Succeeded and any unlisted outcome fall through to "none".
          return "none";
      }
    }

    private static string Lower(bool value) => value ? "true" : "false";

    /// <summary>
    /// Keeps at most 96 allowed characters and drops the rest. For example, "System.IO.IOException"
    /// passes through unchanged, "a b!" becomes "ab", and input that is empty or left with no
    /// allowed characters becomes "none".
    /// </summary>
    private static string SafeLabel(string value)
    {
      if (string.IsNullOrWhiteSpace(value))
        return "none";

      var result = new StringBuilder(Math.Min(value.Length, 96));
      foreach (char character in value)
      {
        // The cap counts kept characters, not scanned ones, so skipped characters do not use up
        // the 96.
        if (result.Length == 96)
          break;
        if (char.IsLetterOrDigit(character) || character == '-' ||
          character == '_' || character == '.')
        {
          result.Append(character);
        }
      }

      return result.Length == 0 ? "none" : result.ToString();
    }
  }
}
