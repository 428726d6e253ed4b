/*
 * Exercises session recovery against a real temporary folder. The repository writes through the
 * atomic file store on the Windows file system, with a test protector in place of real encryption.
 * A fake host supplies the open tabs and records each tab it is asked to restore. The tests cover
 * the command handler running through controller, operations and manager, the load status of
 * tampered or foreign files, fallback to the backup, which saved tabs a restore reopens, shutdown
 * capture with no tabs, and the debouncer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Localization;
using SytaFen.Core.SessionRecovery;
using SytaFen.SsmsExtension.SessionRecovery;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    /// <summary>Job 18: session recovery over a temporary folder with the extension's own file system.</summary>
    public sealed class SessionRecoveryJobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own uniquely named folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "trecov-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saves also leave a backup beside this file at PrimaryPath + ".bak", as the locking test
        /// uses.
        /// </summary>
        private string PrimaryPath => Path.Combine(folder, "session.dat");

        /// <summary>
        /// Recursive delete removes the primary, the backup and anything else the store wrote.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>
        /// A non-empty path marks the tab as file-backed; the other positional values stay fixed
        /// across tests.
        /// </summary>
        internal static SessionRecoveryTabState Tab(string id, string sql, string server = "srv", string path = "")
            => new SessionRecoveryTabState(id, 0, "Sql", sql, path.Length > 0, path, true, 0, 0, 0, server, "db");

        /// <summary>
        /// Each call builds a new repository over the same path; a key other than the one used to
        /// save makes the protector reject the file.
        /// </summary>
        private SessionRecoveryRepository Repository(byte key = 7)
            => new SessionRecoveryRepository(
                new AtomicSessionRecoveryFileStore(PrimaryPath, new WindowsSessionRecoveryFileSystem()), new TestProtector(key));

        [Fact]
        public async Task SaveRestoreAndClearCommandsRunThroughTheController()
        {
            var host = new FakeHost { Open = { Tab("a", "SELECT 1;"), Tab("b", "SELECT 2;") } };
            var ui = new FakeInteraction();
            using var controller = new SessionRecoveryController(
                new SessionRecoveryOperations(new SessionRecoveryManager(Repository(), host)),
                new SsmsSessionRecoveryViewRegistry(), false);
            var handler = new SessionRecoveryCommandHandler(controller, ui);

            await handler.SaveAsync(CancellationToken.None);
            // The protector XORs the payload, so no SQL text appears in plain form in the saved
            // file.
            Assert.DoesNotContain("SELECT", File.ReadAllText(PrimaryPath));
            // With tab b closed and tab a still open, a restore should reopen only "SELECT 2;".
            host.Open.RemoveAt(1);
            await handler.RestoreAsync(CancellationToken.None);
            Assert.Equal("SELECT 2;", Assert.Single(host.Restored).SqlText);
            await handler.ClearAsync(CancellationToken.None);

            Assert.False(File.Exists(PrimaryPath));
            // The messages arrive in command order: save reports 2 tabs, restore combines the
            // restored, already-open and unconnected texts, then clear.
            Assert.Equal(new[] { UiText.Format("Session.Saved", 2),
                UiText.Format("Session.RestoredOne", 1) + UiText.Get("Session.AlreadyOne") + UiText.Get("Session.UnconnectedOne"),
                UiText.Get("Session.Cleared") }, ui.Messages);
        }

        [Theory]
        [InlineData(null, null, 7, SessionRecoveryLoadStatus.NoSnapshot)]
        [InlineData("\"formatVersion\":1", "\"formatVersion\":2", 7, SessionRecoveryLoadStatus.UnsupportedFormat)]
        [InlineData("\"tabCount\":1", "\"tabCount\":2", 7, SessionRecoveryLoadStatus.InvalidPayload)]
        [InlineData("\"encryptedPayload\":\"", "\"encryptedPayload\":\"!", 7, SessionRecoveryLoadStatus.CorruptEnvelope)]
        [InlineData("", "", 9, SessionRecoveryLoadStatus.DecryptionFailed)]
        public void TamperedOrForeignSnapshotReportsItsLoadStatus(string find, string replace, byte loadKey, SessionRecoveryLoadStatus expected)
        {
            // A null find skips saving, so there is no file and the load reports NoSnapshot.
            if (find != null)
            {
                Assert.True(Repository().Save(new[] { Tab("a", "SELECT 1;") }, DateTimeOffset.UtcNow).Succeeded);
                var text = File.ReadAllText(PrimaryPath);
                Assert.Contains(find, text);
                // An empty find rewrites the file unchanged, so only the key-9 load differs.
                File.WriteAllText(PrimaryPath, find.Length == 0 ? text : text.Replace(find, replace));
            }
            Assert.Equal(expected, Repository(loadKey).Load().Status);
        }

        [Fact]
        public void CorruptPrimaryFallsBackToThePreviousSnapshot()
        {
            var repository = Repository();
            repository.Save(new[] { Tab("a", "SELECT 1;") }, DateTimeOffset.UtcNow);
            repository.Save(new[] { Tab("a", "SELECT 2;") }, DateTimeOffset.UtcNow);
            // After two saves the backup holds the first snapshot, and an unparsable primary
            // forces the load onto it.
            File.WriteAllText(PrimaryPath, "{");

            var loaded = repository.Load();

            Assert.True(loaded.UsedBackup);
            Assert.Equal("SELECT 1;", Assert.Single(loaded.Session.Tabs).SqlText);
        }

        [Fact]
        public void ValidPrimaryLoadsWhileTheBackupCannotBeRead()
        {
            var repository = Repository();
            repository.Save(new[] { Tab("a", "SELECT 1;") }, DateTimeOffset.UtcNow);
            repository.Save(new[] { Tab("a", "SELECT 2;") }, DateTimeOffset.UtcNow);

            // An exclusive handle makes the backup unreadable during Load, yet a valid primary
            // still loads without using it.
            using (new FileStream(PrimaryPath + ".bak", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var loaded = repository.Load();

                Assert.False(loaded.UsedBackup);
                Assert.Equal("SELECT 2;", Assert.Single(loaded.Session.Tabs).SqlText);
            }
        }

        /// <summary>
        /// A live tab suppresses restore if its id matches, or if its text matches and its server
        /// matches ignoring case; other servers, empty text or a file tab do not.
        /// </summary>
        [Theory]
        [InlineData("x", "SELECT 9;", "srv", "", false)]        // same tab id
        [InlineData("y", "SELECT 1;", "SRV", "", false)]        // same text, same server
        [InlineData("y", "SELECT 1;", "other", "", true)]
        [InlineData("y", "", "srv", "", true)]
        [InlineData("y", "SELECT 1;", "srv", "/q/a.sql", true)] // file tab vs unsaved text
        public async Task RestoreReopensOnlySavedTabsThatAreNotOpen(string liveId, string liveSql, string liveServer, string livePath, bool reopened)
        {
            var host = new FakeHost { Open = { Tab("x", "SELECT 1;") } };
            var manager = new SessionRecoveryManager(Repository(), host);
            // The saved snapshot holds tab "x" with "SELECT 1;" on "srv"; the live tab is then
            // replaced per row.
            await manager.CaptureAsync(SessionRecoveryCaptureReason.ManualSave, CancellationToken.None);
            host.Open[0] = Tab(liveId, liveSql, liveServer, livePath);

            var result = await manager.RestoreMissingAsync(CancellationToken.None);

            Assert.Equal(reopened ? 1 : 0, host.Restored.Count);
            // The result count must equal the host's restore calls.
            Assert.Equal(host.Restored.Count, result.RestoreCompletedCount);
        }

        [Fact]
        public async Task ShutdownWithNoTabsKeepsTheSavedSessionButAManualSaveReplacesIt()
        {
            var host = new FakeHost { Open = { Tab("a", "SELECT 1;") } };
            var manager = new SessionRecoveryManager(Repository(), host);
            await manager.CaptureAsync(SessionRecoveryCaptureReason.ManualSave, CancellationToken.None);
            host.Open.Clear();

            // A shutdown capture with no open tabs skips the write, leaving the earlier tab in the
            // file.
            var shutdown = await manager.CaptureAsync(SessionRecoveryCaptureReason.ShutdownLive, CancellationToken.None);
            Assert.True(shutdown.WriteSuppressed);
            Assert.Single(Repository().Load().Session.Tabs);

            // A manual save with no tabs does write, replacing the snapshot with an empty one.
            await manager.CaptureAsync(SessionRecoveryCaptureReason.ManualSave, CancellationToken.None);
            Assert.Empty(Repository().Load().Session.Tabs);
        }

        [Fact]
        public async Task DebouncerRunsOnlyTheLastOfQuickEdits()
        {
            var runs = 0;
            // Three schedules inside the 50 ms window all complete, but only the last one's work
            // runs.
            using var debouncer = new SessionRecoveryDebouncer(TimeSpan.FromMilliseconds(50));
            var tasks = Enumerable.Range(0, 3)
                .Select(_ => debouncer.Schedule(_ => { Interlocked.Increment(ref runs); return Task.CompletedTask; }))
                .ToArray();
            await Task.WhenAll(tasks);
            Assert.Equal(1, runs);
        }

        // Test encryption: a key byte, then the payload XOR-ed with it.
        internal sealed class TestProtector : ISessionRecoveryDataProtector
        {
            private readonly byte key;
            internal TestProtector(byte key = 7) { this.key = key; }
            /// <summary>
            /// The key byte is written first so that Unprotect can recognise the matching key.
            /// </summary>
            public byte[] Protect(byte[] plaintext) => new[] { key }.Concat(plaintext.Select(b => (byte)(b ^ key))).ToArray();
            /// <summary>
            /// Empty data or a different first byte throws CryptographicException, which a load
            /// under another key reports as DecryptionFailed.
            /// </summary>
            public byte[] Unprotect(byte[] protectedData)
                => protectedData.Length > 0 && protectedData[0] == key
                    ? protectedData.Skip(1).Select(b => (byte)(b ^ key)).ToArray()
                    : throw new CryptographicException("Foreign key.");
        }

        internal sealed class FakeHost : ISessionRecoveryHost
        {
            internal List<SessionRecoveryTabState> Open { get; } = new List<SessionRecoveryTabState>();
            internal List<SessionRecoveryTabState> Restored { get; } = new List<SessionRecoveryTabState>();
            /// <summary>
            /// Open is copied to an array, so later edits to Open do not change an already captured
            /// list.
            /// </summary>
            public Task<IReadOnlyList<SessionRecoveryTabState>> CaptureOpenTabsAsync(CancellationToken cancellationToken)
                => Task.FromResult<IReadOnlyList<SessionRecoveryTabState>>(Open.ToArray());
            public Task<SessionRecoveryTabRestoreResult> RestoreTabAsync(SessionRecoveryTabState tab, CancellationToken cancellationToken)
            {
                // Every restore request is recorded and reported as success.
                Restored.Add(tab);
                return Task.FromResult(SessionRecoveryTabRestoreResult.Success());
            }
        }

        private sealed class FakeInteraction : ISessionRecoveryUserInteraction
        {
            internal List<string> Messages { get; } = new List<string>();
            /// <summary>
            /// Clear is always confirmed, and each message is recorded whether or not it is a
            /// warning.
            /// </summary>
            public bool ConfirmClear() => true;
            public void ShowMessage(string message, bool warning = false) => Messages.Add(message);
        }
    }
}
