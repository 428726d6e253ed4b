/*
 * Tests how diagnostics are gathered and shown. A failing collection still yields a report, and
 * the report goes to an output pane with a fallback when that fails. A timed detailed mode decides
 * whether the active document is read, and a sanitizer redacts secrets and flattens text to one
 * line. A recording pane stands in for the host window so writes, activation and failures can be
 * observed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SytaFen.Core.Diagnostics;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class DiagnosticsJobTests
    {
        /// <summary>
        /// Records each write. With Fail set, Write throws, which drives the fallback path.
        /// </summary>
        private sealed class RecordingPane : DiagnosticsCommand.IDiagnosticsOutputPane
        {
            internal readonly List<string> Written = new List<string>();
            internal bool Fail;
            internal bool Activated;
            public void Write(string text) { if (Fail) throw new InvalidOperationException("pane closed"); Written.Add(text); }
            public void Activate() => Activated = true;
        }

        [Fact]
        public async Task FailedCollectionStillDeliversPrivacySafeReportToOutputPane()
        {
            // The source throws with a password in its message. A report must still come back,
            // state that collection is unavailable and leave out that password.
            var report = await DiagnosticsCollector.CollectContainedAsync(
                () => throw new InvalidOperationException("Password=hunter2"));
            var pane = new RecordingPane();
            var shown = false;

            // Success means one write, pane activation and the first callback. The second callback
            // is the fallback and must stay unused.
            Assert.True(DiagnosticsCommand.TryPresentReport(pane, report, () => shown = true, () => throw new Exception("no fallback expected")));

            var text = Assert.Single(pane.Written);
            Assert.StartsWith("SytaFen Diagnostics" + Environment.NewLine + DiagnosticsCollector.FormatBuildIdentity(), text);
            Assert.Contains("Diagnostics collection: unavailable; editor and package remain available.", text);
            Assert.Contains("SA-RLY-DIA-001", text);
            Assert.DoesNotContain("hunter2", text);
            Assert.True(shown && pane.Activated);
        }

        [Fact]
        public void PaneFailureFallsBackToMessage()
        {
            var fallback = 0;
            // A throwing pane and a null pane both return false and call the fallback once each,
            // hence the count of 2.
            Assert.False(DiagnosticsCommand.TryPresentReport(new RecordingPane { Fail = true }, "r", () => { }, () => fallback++));
            Assert.False(DiagnosticsCommand.TryPresentReport(null, "r", () => { }, () => fallback++));
            Assert.Equal(2, fallback);
        }

        [Fact]
        public async Task DetailedModeCollectsActiveDocumentOnlyForFifteenMinutes()
        {
            var mode = new DiagnosticsDetailMode();
            var start = new DateTimeOffset(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);
            // DetailedDuration works out to 15 minutes with an exclusive end: 14.9 minutes is
            // still detailed, 15 is not.
            mode.EnableTemporarily(DiagnosticsCommand.DetailedDuration, start);
            var inside = start.AddMinutes(14.9);
            var after = start.AddMinutes(15);

            // The destination names the end time in UTC, start plus 15 minutes.
            Assert.Equal("Output window (detailed diagnostics until 10:15:00 UTC)", mode.DescribeDestination(inside));
            // In detailed mode the document text is read and sanitized: the tab becomes a space
            // and the token value is redacted.
            Assert.Equal("C:\\q.sql token=<redacted>", await DiagnosticsCollector.GetActiveDocumentForDiagnosticsAsync(
                mode.IsDetailed(inside), () => Task.FromResult("C:\\q.sql\ttoken=abc")));
            Assert.Equal("Output window (privacy-safe diagnostics)", mode.DescribeDestination(after));
            // After the window the reader delegate throws, proving it is never called.
            Assert.Equal("(not collected in privacy-safe mode)", await DiagnosticsCollector.GetActiveDocumentForDiagnosticsAsync(
                mode.IsDetailed(after), () => throw new Exception("must not collect")));
        }

        [Theory]
        [InlineData("Server=s;Password=p@ss;User=u", "Server=s;Password=<redacted>;User=u")]
        [InlineData("pwd: abc, bearer XYZ", "pwd: <redacted>, bearer <redacted>")]
        [InlineData("line1\r\nline2", "line1  line2")]
        [InlineData(null, "")]
        public void SanitizerRedactsSecretsAndKeepsOneLine(string input, string expected)
        {
            // Each of CR and LF becomes a space, giving two spaces, and null gives an empty
            // string.
            Assert.Equal(expected, DiagnosticTextSanitizer.Sanitize(input));
        }

        [Fact]
        public void OperationalSnapshotReportsLatestSanitizedObservations()
        {
            var metrics = new DiagnosticMetrics();
            var fresh = DiagnosticsCollector.FormatOperationalSnapshot(metrics.Snapshot());
            metrics.RecordCache(2, 40, 1);
            metrics.RecordCompletion(TimeSpan.FromMilliseconds(12.7));
            metrics.RecordError("metadata | secret=xyz\nnext");

            var text = DiagnosticsCollector.FormatOperationalSnapshot(metrics.Snapshot());

            // Before anything is recorded, the parser is reported as not-observed with 0 ms.
            Assert.Contains("Latest parser state: not-observed (0 ms)", fresh);
            Assert.Contains("Metadata cache: contexts=2, items=40, active loads=1", text);
            // 12.7 ms is shown as 12 ms, so the time is truncated, not rounded.
            Assert.Contains("Latest completion time: 12 ms", text);
            // The error text is sanitized, so the secret value is redacted and the newline becomes
            // a space, and the entry ends its line.
            Assert.Contains("Latest extension error: metadata | secret=<redacted> next" + Environment.NewLine, text);
            // Text longer than 512 characters is cut to 512 and followed by three dots.
            Assert.Equal(new string('x', 512) + "...", DiagnosticTextSanitizer.Sanitize(new string('x', 600)));
        }
    }
}
