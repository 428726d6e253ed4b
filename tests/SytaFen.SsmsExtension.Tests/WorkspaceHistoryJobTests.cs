/*
 * Checks that captures made through SessionRecoveryOperations reach an encrypted history store,
 * which records each distinct manually saved text, finds entries by text match regardless of case,
 * and can be emptied. A fake host supplies the open tabs, and a temporary folder holds both the
 * history and the session file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.SessionRecovery;
using SytaFen.SsmsExtension.Productivity;
using SytaFen.SsmsExtension.SessionRecovery;
using Xunit;
using static SytaFen.SsmsExtension.Tests.SessionRecoveryJobTests;

namespace SytaFen.SsmsExtension.Tests
{
    /// <summary>Job 19, history page: captures recorded as encrypted history entries, searched and cleared.</summary>
    public sealed class WorkspaceHistoryJobTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own uniquely named folder so runs never share files, and
        /// Dispose deletes it with all its contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "trecov-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public async Task ManualSavesOfNewTextAreRecordedSearchedAndCleared()
        {
            var history = new EncryptedSessionHistory(Path.Combine(folder, "History"), new TestProtector());
            // FakeHost and Tab come from SessionRecoveryJobTests through the static using.
            var host = new FakeHost { Open = { Tab("a", "SELECT needle1;") } };
            var repository = new SessionRecoveryRepository(
                new AtomicSessionRecoveryFileStore(Path.Combine(folder, "session.dat"), new WindowsSessionRecoveryFileSystem()), new TestProtector());
            var operations = new SessionRecoveryOperations(new SessionRecoveryManager(repository, host), history);

            await operations.CaptureAsync(SessionRecoveryCaptureReason.ManualSave, CancellationToken.None);
            // The tab's text is replaced so that the later captures see new content.
            host.Open[0] = Tab("a", "SELECT needle2;");
            await operations.CaptureAsync(SessionRecoveryCaptureReason.TextChanged, CancellationToken.None); // within 10 minutes: skipped
            // Only the first manual save has been recorded so far.
            Assert.Single(history.Search("needle", CancellationToken.None));
            await operations.CaptureAsync(SessionRecoveryCaptureReason.ManualSave, CancellationToken.None);
            await operations.CaptureAsync(SessionRecoveryCaptureReason.ManualSave, CancellationToken.None);  // same text: skipped

            // The uppercase query still matches both lowercase texts, and sorting keeps the
            // comparison independent of result order.
            Assert.Equal(
                new[] { "SELECT needle1;", "SELECT needle2;" },
                history.Search("NEEDLE", CancellationToken.None).Select(entry => entry.Tab.SqlText).OrderBy(text => text));
            Assert.Empty(history.Search("absent", CancellationToken.None));
            history.Clear();
            // No entries can be found after Clear.
            Assert.Empty(history.Search("", CancellationToken.None));
        }
    }
}
