/*
 * Persists a set of editor tabs as an encrypted recovery snapshot and reads it back.
 * SessionRecoveryRepository.Save builds a session, checks it with SessionRecoverySessionValidator,
 * serializes and protects the payload, wraps it in an envelope and hands the bytes to
 * AtomicSessionRecoveryFileStore. The store stages the bytes in a .tmp file before moving it onto,
 * or replacing, the primary file. Load reads the primary and backup files and runs each through
 * TryLoad, which reverses those steps with the same validator and size limits and prefers the
 * primary. Outcomes come back as result objects whose SessionRecoveryFailure carries a stage
 * label, and the intermediate plaintext and ciphertext buffers are zeroed when a call ends.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SytaFen.Core.SessionRecovery
{
    /// <summary>
    /// Hashes SQL text to a lowercase hex SHA-256 string, so equal text gives the same 64-character
    /// value; null is hashed as the empty string.
    /// </summary>
    public static class SessionRecoveryContentHash
    {
        public static string Compute(string sqlText)
        {
            var bytes = Encoding.UTF8.GetBytes(sqlText ?? string.Empty);
            try
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(bytes);
                    // Each digest byte becomes two hex digits, so the 32-byte digest yields 64
                    // characters; the "x2" format pads values below 16, e.g. 10 becomes "0a".
                    var builder = new StringBuilder(hash.Length * 2);
                    for (var index = 0; index < hash.Length; index++)
                        builder.Append(hash[index].ToString("x2"));
                    return builder.ToString();
                }
            }
            finally
            {
                // The UTF-8 copy of the text is zeroed even when hashing throws, so the buffer
                // does not keep the SQL after the call.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Records where a recovery operation stopped, keeping only the exception's type name and
    /// HResult rather than the exception object or its message.
    /// </summary>
    public sealed class SessionRecoveryFailure
    {
        public SessionRecoveryFailure(string stage, Exception exception = null)
        {
            // A blank stage label becomes "unknown"; with no exception, ExceptionType is "none"
            // and HResult is 0.
            Stage = string.IsNullOrWhiteSpace(stage) ? "unknown" : stage;
            ExceptionType = exception?.GetType().Name ?? "none";
            HResult = exception?.HResult ?? 0;
        }
        public string Stage { get; }
        public string ExceptionType { get; }
        public int HResult { get; }
    }

    /// <summary>
    /// Applied both before saving and after loading, so the same tab, metadata and size limits hold
    /// in both directions.
    /// </summary>
    public static class SessionRecoverySessionValidator
    {
        /// <summary>
        /// Checks stop at the first violation, which sets failure to its stage label and returns
        /// false; on success failure stays null.
        /// </summary>
        public static bool TryValidate(SessionRecoverySession session, out SessionRecoveryFailure failure)
        {
            failure = null;
            if (session == null)
            {
                failure = new SessionRecoveryFailure("session-missing");
                return false;
            }
            // More than 100 tabs is rejected before any single tab is inspected.
            if (session.Tabs.Count > 100)
            {
                failure = new SessionRecoveryFailure("tab-count-limit");
                return false;
            }
            // Ordinal comparison means ids must match exactly to count as duplicates, so "Tab" and
            // "tab" are distinct.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            long total = 0;
            foreach (var tab in session.Tabs)
            {
                if (tab == null || tab.RecoveryTabId.Length > 256 || !ids.Add(tab.RecoveryTabId))
                { failure = new SessionRecoveryFailure("tab-identity-invalid"); return false; }
                // These metadata limits are in UTF-16 characters, while the SQL text limits below
                // are in UTF-8 bytes.
                if (tab.DocumentKind.Length > 256 || tab.ServerName.Length > 256 || tab.DatabaseName.Length > 256 || tab.FilePath.Length > 32768)
                { failure = new SessionRecoveryFailure("metadata-limit"); return false; }
                if (!IsSafeConnectionIdentity(tab.ServerName) || !IsSafeConnectionIdentity(tab.DatabaseName))
                { failure = new SessionRecoveryFailure("connection-identity-invalid"); return false; }
                var textBytes = Encoding.UTF8.GetByteCount(tab.SqlText);
                if (textBytes > 4 * 1024 * 1024)
                { failure = new SessionRecoveryFailure("tab-size-limit"); return false; }
                // The running total is a long and is checked after each tab: eight tabs of exactly
                // 4 MiB reach 32 MiB and pass, but one more byte in any tab pushes the total over
                // and fails with session-size-limit.
                total += textBytes;
                if (total > 32L * 1024 * 1024)
                { failure = new SessionRecoveryFailure("session-size-limit"); return false; }
            }
            return true;
        }

        /// <summary>
        /// Rejects server or database names that look like connection strings, URLs, bearer values
        /// or credential labels, or that contain control characters; null or empty names are
        /// accepted.
        /// </summary>
        private static bool IsSafeConnectionIdentity(string value)
        {
            if (string.IsNullOrEmpty(value)) return true;
            // A single ';' or '=' is enough, so "srv;User=a" fails without needing any marker
            // below.
            if (value.IndexOf(';') >= 0 || value.IndexOf('=') >= 0 ||
                value.IndexOf("://", StringComparison.Ordinal) >= 0 ||
                value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return false;
            // Markers match case-insensitively anywhere in the value, so "Token: x" is rejected.
            string[] sensitiveMarkers = { "password:", "pwd:", "token:", "credential:", "connection string:" };
            foreach (var marker in sensitiveMarkers)
            {
                if (value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            for (var index = 0; index < value.Length; index++)
            {
                if (char.IsControl(value[index])) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps one recovery file plus .tmp and .bak siblings derived from the primary path, with all
    /// I/O going through the injected file system.
    /// </summary>
    public sealed class AtomicSessionRecoveryFileStore
    {
        private readonly ISessionRecoveryFileSystem fileSystem;
        public AtomicSessionRecoveryFileStore(string primaryPath, ISessionRecoveryFileSystem fileSystem)
        {
            if (string.IsNullOrWhiteSpace(primaryPath)) throw new ArgumentException("A recovery file path is required.", nameof(primaryPath));
            PrimaryPath = primaryPath;
            TemporaryPath = primaryPath + ".tmp";
            BackupPath = primaryPath + ".bak";
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }
        public string PrimaryPath { get; }
        public string TemporaryPath { get; }
        public string BackupPath { get; }
        /// <summary>
        /// A snapshot counts as present if either the primary or the backup exists; the .tmp file
        /// is not considered.
        /// </summary>
        public bool HasSnapshot => fileSystem.FileExists(PrimaryPath) || fileSystem.FileExists(BackupPath);

        /// <summary>
        /// Both readers return null when the file is absent instead of throwing.
        /// </summary>
        public byte[] ReadPrimary() => fileSystem.FileExists(PrimaryPath) ? fileSystem.ReadAllBytes(PrimaryPath) : null;
        public byte[] ReadBackup() => fileSystem.FileExists(BackupPath) ? fileSystem.ReadAllBytes(BackupPath) : null;
        /// <summary>
        /// The new bytes go to the temporary file first, and the primary path is only touched after
        /// WriteAllBytesAndFlush returns: an existing primary goes through ReplaceFile with the
        /// backup path, a missing one is filled by a move.
        /// </summary>
        public void WriteAtomically(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            // A bare file name such as "recovery.bin" has no directory part, so the write is
            // refused before anything touches disk.
            var directory = System.IO.Path.GetDirectoryName(PrimaryPath);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("The recovery directory is unavailable.");
            fileSystem.CreateDirectory(directory);
            // A leftover .tmp from an earlier interrupted write is removed so the new write starts
            // from an absent file.
            if (fileSystem.FileExists(TemporaryPath)) fileSystem.DeleteFile(TemporaryPath);
            try
            {
                fileSystem.WriteAllBytesAndFlush(TemporaryPath, bytes);
                if (fileSystem.FileExists(PrimaryPath))
                {
                    // An existing .bak is deleted before ReplaceFile, which is given the backup
                    // path as its third argument.
                    if (fileSystem.FileExists(BackupPath)) fileSystem.DeleteFile(BackupPath);
                    fileSystem.ReplaceFile(TemporaryPath, PrimaryPath, BackupPath);
                }
                else
                {
                    fileSystem.MoveFile(TemporaryPath, PrimaryPath);
                }
            }
            catch
            {
                // Cleanup errors are swallowed so that the original exception, rethrown with its
                // stack, is what the caller sees.
                try { if (fileSystem.FileExists(TemporaryPath)) fileSystem.DeleteFile(TemporaryPath); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Deletes the temporary, backup and primary files in that order; an exception from any
        /// delete stops the loop and propagates.
        /// </summary>
        public void Clear()
        {
            foreach (var path in new[] { TemporaryPath, BackupPath, PrimaryPath })
                if (fileSystem.FileExists(path)) fileSystem.DeleteFile(path);
        }
    }

    /// <summary>
    /// Immutable outcome of a save or a suppressed capture; only the factory methods below can
    /// build it.
    /// </summary>
    public sealed class SessionRecoverySaveResult
    {
        private SessionRecoverySaveResult(
            bool ok,
            int tabs,
            int bytes,
            SessionRecoverySession session,
            SessionRecoveryFailure failure,
            int discoveredTabCount,
            int previousPersistedTabCount,
            bool writeSuppressed,
            string suppressionReason,
            bool? snapshotAvailableAfterCapture)
        {
            Succeeded = ok;
            TabCount = tabs;
            EncryptedBytes = bytes;
            Session = session;
            Failure = failure;
            DiscoveredTabCount = discoveredTabCount;
            PreviousPersistedTabCount = previousPersistedTabCount;
            WriteSuppressed = writeSuppressed;
            SuppressionReason = string.IsNullOrWhiteSpace(suppressionReason) ? "none" : suppressionReason;
            SnapshotAvailableAfterCapture = snapshotAvailableAfterCapture;
        }
        public bool Succeeded { get; }
        public int TabCount { get; }
        public int EncryptedBytes { get; }
        public SessionRecoverySession Session { get; }
        public SessionRecoveryFailure Failure { get; }
        public int DiscoveredTabCount { get; }
        public int PreviousPersistedTabCount { get; }
        public bool WriteSuppressed { get; }
        public string SuppressionReason { get; }
        public bool? SnapshotAvailableAfterCapture { get; }
        /// <summary>
        /// Reports the new session's tab count as both TabCount and DiscoveredTabCount, -1 for the
        /// previous persisted count, and true for snapshot availability.
        /// </summary>
        public static SessionRecoverySaveResult Success(SessionRecoverySession session, int encryptedBytes)
            => new SessionRecoverySaveResult(
                true,
                session?.Tabs.Count ?? 0,
                encryptedBytes,
                session,
                null,
                session?.Tabs.Count ?? 0,
                -1,
                false,
                "none",
                true);
        /// <summary>
        /// Failures carry no session and zero counts, and leave SnapshotAvailableAfterCapture null
        /// rather than true or false.
        /// </summary>
        public static SessionRecoverySaveResult Failed(SessionRecoveryFailure failure)
            => new SessionRecoverySaveResult(
                false,
                0,
                0,
                null,
                failure,
                0,
                -1,
                false,
                "none",
                null);

        /// <summary>
        /// Returns a copy that differs only in the two capture counts; every other field, including
        /// the suppression flag, is carried over.
        /// </summary>
        internal SessionRecoverySaveResult WithCaptureContext(int discoveredTabCount, int previousPersistedTabCount)
            => new SessionRecoverySaveResult(
                Succeeded,
                TabCount,
                EncryptedBytes,
                Session,
                Failure,
                discoveredTabCount,
                previousPersistedTabCount,
                WriteSuppressed,
                SuppressionReason,
                SnapshotAvailableAfterCapture);

        /// <summary>
        /// Still reports success but describes the previously persisted session instead of a new
        /// one: a previous session of 3 tabs gives 3 for both TabCount and
        /// PreviousPersistedTabCount, while no previous session gives 0 and -1.
        /// </summary>
        internal static SessionRecoverySaveResult Suppressed(
            SessionRecoverySession previousSession,
            int previousEncryptedBytes,
            int discoveredTabCount,
            bool snapshotAvailable,
            string suppressionReason)
            => new SessionRecoverySaveResult(
                true,
                previousSession?.Tabs.Count ?? 0,
                previousEncryptedBytes,
                previousSession,
                null,
                discoveredTabCount,
                previousSession?.Tabs.Count ?? -1,
                true,
                suppressionReason,
                snapshotAvailable);
    }

    /// <summary>
    /// Succeeded derives solely from Status; TryLoad supplies a Session only on Success.
    /// </summary>
    public sealed class SessionRecoveryLoadResult
    {
        public SessionRecoveryLoadResult(SessionRecoveryLoadStatus status, SessionRecoverySession session = null, bool usedBackup = false, int encryptedBytes = 0, SessionRecoveryFailure failure = null)
        { Status = status; Session = session; UsedBackup = usedBackup; EncryptedBytes = encryptedBytes; Failure = failure; }
        public SessionRecoveryLoadStatus Status { get; }
        public SessionRecoverySession Session { get; }
        public bool UsedBackup { get; }
        public int EncryptedBytes { get; }
        public SessionRecoveryFailure Failure { get; }
        public bool Succeeded => Status == SessionRecoveryLoadStatus.Success;
    }

    public sealed class SessionRecoveryRepository
    {
        private readonly AtomicSessionRecoveryFileStore fileStore;
        private readonly ISessionRecoveryDataProtector protector;
        private readonly Func<string> sessionIdFactory;
        public SessionRecoveryRepository(AtomicSessionRecoveryFileStore fileStore, ISessionRecoveryDataProtector protector, Func<string> sessionIdFactory = null)
        {
            this.fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
            this.protector = protector ?? throw new ArgumentNullException(nameof(protector));
            // Without a factory, each save gets a fresh GUID in 32-digit "N" form as its session
            // id.
            this.sessionIdFactory = sessionIdFactory ?? (() => Guid.NewGuid().ToString("N"));
        }
        public bool HasSnapshot => fileStore.HasSnapshot;
        /// <summary>
        /// Exceptions from the id factory, serializer, protector or file store all come back as a
        /// failed result with stage "save" rather than a throw, and disk is written only after
        /// every size check passes.
        /// </summary>
        public SessionRecoverySaveResult Save(IEnumerable<SessionRecoveryTabState> tabs, DateTimeOffset savedAtUtc)
        {
            byte[] plaintext = null, encrypted = null;
            try
            {
                // A null tab sequence becomes an empty session, which passes validation.
                var session = new SessionRecoverySession(sessionIdFactory(), savedAtUtc, tabs ?? Array.Empty<SessionRecoveryTabState>());
                if (!SessionRecoverySessionValidator.TryValidate(session, out var failure))
                    return SessionRecoverySaveResult.Failed(failure);
                plaintext = SessionRecoverySerializer.SerializePayload(session);
                // Limits tighten in stages: 32 MiB of serialized plaintext, 48 MiB of ciphertext
                // and 68 MiB (64 + 4) for the envelope; TryLoad checks the same numbers in reverse
                // order.
                if (plaintext.Length > 32 * 1024 * 1024)
                    return SessionRecoverySaveResult.Failed(new SessionRecoveryFailure("serialized-payload-limit"));
                encrypted = protector.Protect(plaintext);
                // A null or empty ciphertext is reported under the same stage as an oversized one.
                if (encrypted == null || encrypted.Length == 0 || encrypted.Length > 48 * 1024 * 1024)
                    return SessionRecoverySaveResult.Failed(new SessionRecoveryFailure("encrypted-payload-limit"));
                var envelope = SessionRecoverySerializer.SerializeEnvelope(session, encrypted);
                if (envelope.Length > 64L * 1024 * 1024 + 4L * 1024 * 1024)
                    return SessionRecoverySaveResult.Failed(new SessionRecoveryFailure("envelope-size-limit"));
                fileStore.WriteAtomically(envelope);
                // EncryptedBytes reports the ciphertext length, not the size of the envelope
                // written to disk.
                return SessionRecoverySaveResult.Success(session, encrypted.Length);
            }
            catch (Exception exception)
            {
                return SessionRecoverySaveResult.Failed(new SessionRecoveryFailure("save", exception));
            }
            finally
            {
                // Both buffers are zeroed on every exit path, including the early failure returns
                // above.
                if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
            }
        }
        /// <summary>
        /// Reads both files up front, then tries the primary and turns to the backup only when the
        /// primary is absent or fails to load.
        /// </summary>
        public SessionRecoveryLoadResult Load()
        {
            byte[] primary;
            byte[] backup;
            try
            {
                primary = fileStore.ReadPrimary();
                // A backup read error is ignored when a primary was read; with no primary it
                // escapes to the outer catch and becomes StorageFailure, just like any error
                // reading the primary.
                try { backup = fileStore.ReadBackup(); }
                catch (Exception) when (primary != null) { backup = null; }
            }
            catch (Exception exception)
            {
                return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.StorageFailure, failure: new SessionRecoveryFailure("read", exception));
            }
            if (primary == null && backup == null)
                return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.NoSnapshot);
            var primaryResult = primary == null ? null : TryLoad(primary, false);
            if (primaryResult?.Succeeded == true) return primaryResult;
            var backupResult = backup == null ? null : TryLoad(backup, true);
            if (backupResult?.Succeeded == true) return backupResult;
            // When both attempts fail, the primary's result wins, so a corrupt primary with a
            // corrupt backup reports the primary's status with UsedBackup false.
            return primaryResult ?? backupResult ?? new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.NoSnapshot);
        }
        /// <summary>
        /// Turns an exception from Clear into a failure with stage "clear"; files deleted before
        /// the error stay deleted.
        /// </summary>
        public bool TryClear(out SessionRecoveryFailure failure)
        {
            try { fileStore.Clear(); failure = null; return true; }
            catch (Exception exception) { failure = new SessionRecoveryFailure("clear", exception); return false; }
        }

        /// <summary>
        /// Reverses Save step by step and maps each failing step to its own status: size checks to
        /// SizeLimitExceeded, envelope parsing to the serializer's status, bad base64 to
        /// CorruptEnvelope, decryption errors to DecryptionFailed, and payload or validation
        /// problems to InvalidPayload.
        /// </summary>
        private SessionRecoveryLoadResult TryLoad(byte[] envelopeBytes, bool usedBackup)
        {
            byte[] encrypted = null;
            byte[] plaintext = null;
            try
            {
                if (envelopeBytes == null || envelopeBytes.Length > 64L * 1024 * 1024 + 4L * 1024 * 1024)
                    return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.SizeLimitExceeded, usedBackup: usedBackup, failure: new SessionRecoveryFailure("envelope-size-limit"));
                if (!SessionRecoverySerializer.TryDeserializeEnvelope(envelopeBytes, out var envelope, out var status))
                    return new SessionRecoveryLoadResult(status, usedBackup: usedBackup, failure: new SessionRecoveryFailure("envelope"));
                try { encrypted = Convert.FromBase64String(envelope.EncryptedPayload); }
                catch (FormatException exception) { return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.CorruptEnvelope, usedBackup: usedBackup, failure: new SessionRecoveryFailure("envelope-payload", exception)); }
                if (encrypted.Length > 48 * 1024 * 1024)
                    return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.SizeLimitExceeded, usedBackup: usedBackup, failure: new SessionRecoveryFailure("encrypted-payload-limit"));
                try { plaintext = protector.Unprotect(encrypted); }
                catch (Exception exception) { return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.DecryptionFailed, usedBackup: usedBackup, failure: new SessionRecoveryFailure("decrypt", exception)); }
                if (plaintext == null || plaintext.Length > 32 * 1024 * 1024)
                    return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.SizeLimitExceeded, usedBackup: usedBackup, failure: new SessionRecoveryFailure("plaintext-payload-limit"));
                // The parsed envelope is passed to payload deserialization along with the
                // plaintext.
                if (!SessionRecoverySerializer.TryDeserializePayload(plaintext, envelope, out var session))
                    return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.InvalidPayload, usedBackup: usedBackup, failure: new SessionRecoveryFailure("payload"));
                // Loaded sessions go through the same validator as saves, so a file holding, for
                // example, 101 tabs is rejected even though it decrypts.
                if (!SessionRecoverySessionValidator.TryValidate(session, out var validationFailure))
                    return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.InvalidPayload, usedBackup: usedBackup, failure: validationFailure);
                return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.Success, session, usedBackup, encrypted.Length);
            }
            catch (Exception exception)
            {
                // Any other exception is classed as InvalidPayload with stage "load" instead of
                // propagating to Load, which can then still try the backup.
                return new SessionRecoveryLoadResult(SessionRecoveryLoadStatus.InvalidPayload, usedBackup: usedBackup, failure: new SessionRecoveryFailure("load", exception));
            }
            finally
            {
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
            }
        }
    }
}
