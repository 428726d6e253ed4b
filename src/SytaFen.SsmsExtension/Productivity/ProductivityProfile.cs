/*
 * Defines the productivity settings (snippets and server/database environment labels) and stores
 * them as DPAPI-protected JSON with size and content checks. It also keeps an encrypted, pruned
 * history of session snapshots as one file per snapshot. ProductivityRuntime holds a process-wide
 * cached profile behind a semaphore. Loads and saves pass through an encode/decode round trip, so
 * every profile is validated and callers get independent copies. Saving refreshes the snippet
 * catalog and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Linq; using SytaFen.Core.Language; using SytaFen.Core.Completion; using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.Productivity {
    [DataContract]
    internal sealed class EnvironmentLabel { [DataMember] public string Server { get; set; } [DataMember] public string Database { get; set; } [DataMember] public string Label { get; set; } }

    [DataContract]
    internal sealed class ProductivityProfile {
        [DataMember] public int Version { get; set; } = 1;
        [DataMember] public List<SqlUserSnippet> Snippets { get; set; } = new List<SqlUserSnippet>();
        [DataMember] public List<EnvironmentLabel> Environments { get; set; } = new List<EnvironmentLabel>();
        internal void Validate() {
            // Only version 1 is accepted, with at most 200 snippets and 200 environment labels.
            if (Version != 1 || Snippets == null || Environments == null || Snippets.Count > 200 || Environments.Count > 200) throw new InvalidDataException("Unsupported or oversized productivity settings.");
            // The definition result is discarded; any exception from building it rejects the whole
            // profile, and null entries are rejected explicitly.
            foreach (var snippet in Snippets) SqlUserSnippetCatalog.CreateDefinition(snippet ?? throw new InvalidDataException("Invalid snippet."));
            // Shortcuts are compared case-insensitively, so "sel" and "SEL" count as duplicates.
            if (Snippets.GroupBy(item => item.Shortcut, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() != 1)) throw new InvalidDataException("Snippet shortcuts must be unique.");
            // Labels must match exactly and case-sensitively: "PROD" passes and "Prod" fails.
            // Server and database must be non-blank and at most 256 characters.
            foreach (var item in Environments) { if (item == null || string.IsNullOrWhiteSpace(item.Server) || item.Server.Length > 256 || string.IsNullOrWhiteSpace(item.Database) || item.Database.Length > 256 || !new[] { "PROD", "TEST", "DEV" }.Contains(item.Label)) throw new InvalidDataException("Use an exact server/database mapping and PROD, TEST or DEV."); }
        }
    }

    internal sealed class ProductivityProfileStore {
        /// <summary>
        /// One 8 MiB cap applies to stored protected bytes, freshly encoded JSON and imported bytes
        /// alike.
        /// </summary>
        private const int MaximumBytes = 8 * 1024 * 1024;
        private readonly AtomicSessionRecoveryFileStore file;
        private readonly ISessionRecoveryDataProtector protector;
        internal ProductivityProfileStore(string path, ISessionRecoveryDataProtector protector) { file = new AtomicSessionRecoveryFileStore(path, new SsmsExtension.SessionRecovery.WindowsSessionRecoveryFileSystem()); this.protector = protector; }
        /// <summary>
        /// A missing file yields a default empty profile. Size is checked before decryption, and
        /// the decrypted plaintext is zeroed even if decoding throws.
        /// </summary>
        internal ProductivityProfile Load() { var value = file.ReadPrimary(); if (value == null) return new ProductivityProfile(); if (value.Length > MaximumBytes) throw new InvalidDataException("Productivity settings exceed the size limit."); var clear = protector.Unprotect(value); try { return Decode(clear); } finally { Array.Clear(clear,0,clear.Length); } }
        /// <summary>
        /// Encode validates first, so an invalid profile is never written. The plaintext buffer is
        /// zeroed whether or not the protected write succeeds.
        /// </summary>
        internal void Save(ProductivityProfile profile) { var bytes = Encode(profile); try { file.WriteAtomically(protector.Protect(bytes)); } finally { Array.Clear(bytes,0,bytes.Length); } }
        internal static byte[] Encode(ProductivityProfile profile) { profile.Validate(); using (var stream = new MemoryStream()) { new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ProductivityProfile)).WriteObject(stream,profile); if (stream.Length > MaximumBytes) throw new InvalidDataException("Productivity settings exceed the size limit."); return stream.ToArray(); } }
        /// <summary>
        /// Imports and stored files pass the same checks, because Validate runs after every
        /// deserialization.
        /// </summary>
        internal static ProductivityProfile Decode(byte[] bytes) { if (bytes == null || bytes.Length > MaximumBytes) throw new InvalidDataException("Import exceeds the size limit."); using (var stream = new MemoryStream(bytes,false)) { var value = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ProductivityProfile)).ReadObject(stream) as ProductivityProfile; if (value == null) throw new InvalidDataException("Invalid productivity settings."); value.Validate(); return value; } }
    }

    internal sealed class SessionHistoryEntry {
        internal SessionHistoryEntry(DateTimeOffset saved, SessionRecoveryTabState tab) { SavedAt=saved; Tab=tab; }
        internal DateTimeOffset SavedAt { get; } internal SessionRecoveryTabState Tab { get; }
        /// <summary>
        /// Shows local save time, then the database or a not-connected text, then the file name or
        /// an unsaved-query text.
        /// </summary>
        public string Caption => $"{SavedAt.ToLocalTime():yyyy-MM-dd HH:mm} · {(string.IsNullOrEmpty(Tab.DatabaseName)?Core.Localization.UiText.Get("Workspace.NotConnected"):Tab.DatabaseName)} · {(string.IsNullOrEmpty(Tab.FilePath)?Core.Localization.UiText.Get("Workspace.UnsavedQuery"):Path.GetFileName(Tab.FilePath))}";
        public override string ToString() => Caption;
    }

    /// <summary>
    /// Stores each recorded snapshot as its own encrypted file named by a GUID with a .history
    /// extension. The gate serializes recording, searching and clearing within this instance.
    /// </summary>
    internal sealed class EncryptedSessionHistory {
        internal const int MaximumEntries = 20;
        private const long MaximumBytes = 96L * 1024L * 1024L;
        private readonly string directory;
        private readonly ISessionRecoveryDataProtector protector;
        /// <summary>
        /// In-memory only: used to skip duplicate snapshots and throttle automatic ones, and reset
        /// when the process starts.
        /// </summary>
        private DateTimeOffset lastSave; private string lastFingerprint;
        private readonly object gate=new object();
        internal EncryptedSessionHistory(string directory,ISessionRecoveryDataProtector protector) { this.directory=Path.GetFullPath(directory); this.protector=protector; }
        /// <summary>
        /// Only files whose base name is a 32-digit GUID in "N" format count, so other files in the
        /// folder are ignored.
        /// </summary>
        private static bool IsHistoryFile(string path) { Guid id; return Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),"N",out id); }
        /// <summary>
        /// Newest first by last write time; pruning and search both rely on this order.
        /// </summary>
        private FileInfo[] Files() => Directory.Exists(directory)?new DirectoryInfo(directory).GetFiles("*.history").Where(file=>IsHistoryFile(file.Name)).OrderByDescending(file=>file.LastWriteTimeUtc).ToArray():Array.Empty<FileInfo>();
        private SessionRecoveryRepository Repository(string path) { return new SessionRecoveryRepository(new AtomicSessionRecoveryFileStore(path,new SsmsExtension.SessionRecovery.WindowsSessionRecoveryFileSystem()),protector); }
        internal void Record(SessionRecoverySaveResult saved,bool manual) {
            // Failed, suppressed or session-less saves are ignored silently, but a session with no
            // tabs is an error.
            if (saved?.Succeeded!=true||saved.WriteSuppressed||saved.Session==null) return; if (saved.Session.Tabs.Count==0) throw new InvalidDataException("Cannot record an empty emergency snapshot as history.");
            // Joins hash, server and database per tab in tab order, so identical content in the
            // same context yields the same fingerprint.
            var fingerprint=string.Join("|",saved.Session.Tabs.Select(tab=>tab.ContentHash+":"+tab.ServerName+":"+tab.DatabaseName));
            // An unchanged fingerprint is always skipped; automatic saves are also skipped within
            // 10 minutes of the last recorded one. Example: automatic at minute 0 is recorded,
            // automatic at minute 7 is skipped, manual at minute 7 is recorded. Pruning then walks
            // newest first, including the file just written: the 21st and later files are cleared,
            // as is every file once the running total exceeds 96 MiB.
            lock(gate) { if (fingerprint==lastFingerprint||(!manual&&saved.Session.SavedAtUtc-lastSave<TimeSpan.FromMinutes(10))) return; Directory.CreateDirectory(directory); var target=Path.Combine(directory,Guid.NewGuid().ToString("N")+".history"); if (!Repository(target).Save(saved.Session.Tabs,saved.Session.SavedAtUtc).Succeeded) throw new IOException("Encrypted history could not be saved."); lastSave=saved.Session.SavedAtUtc; lastFingerprint=fingerprint; long total=0; int count=0; SessionRecoveryFailure failure; foreach (var file in Files()) { total+=file.Length; if (count++>=MaximumEntries||total>MaximumBytes) Repository(file.FullName).TryClear(out failure); } }
        }
        internal IReadOnlyList<SessionHistoryEntry> Search(string term,System.Threading.CancellationToken cancellation) {
            // Reads at most the 20 newest files, skipping any above 65 MiB or failing to load. An
            // empty term returns every tab; otherwise SQL text, database and file path are matched
            // case-insensitively. Cancellation is checked between files.
            lock(gate) { var result=new List<SessionHistoryEntry>(); foreach (var file in Files().Take(MaximumEntries)) { cancellation.ThrowIfCancellationRequested(); if (file.Length>65L*1024L*1024L) continue; var loaded=Repository(file.FullName).Load(); if (!loaded.Succeeded) continue; result.AddRange(loaded.Session.Tabs.Where(tab=>String.IsNullOrEmpty(term)||tab.SqlText.IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0||(tab.DatabaseName?.IndexOf(term,StringComparison.OrdinalIgnoreCase)??-1)>=0||(tab.FilePath?.IndexOf(term,StringComparison.OrdinalIgnoreCase)??-1)>=0).Select(tab=>new SessionHistoryEntry(loaded.Session.SavedAtUtc,tab))); } return result; }
        }
        /// <summary>
        /// Throws on the first file that cannot be removed. Throttle state resets only after every
        /// file is gone.
        /// </summary>
        internal void Clear() { lock(gate) { SessionRecoveryFailure failure; foreach (var file in Files()) if (!Repository(file.FullName).TryClear(out failure)) throw new IOException("A history entry could not be removed."); lastSave = default(DateTimeOffset); lastFingerprint=null; } }
    }

    internal static class ProductivityRuntime {
        internal static event Action Changed;
        private static readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(1, 1);
        private static readonly string Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytaFen", "Productivity");
        private static readonly ProductivityProfileStore Store = new ProductivityProfileStore(System.IO.Path.Combine(Root,"profile.bin"), new SsmsExtension.SessionRecovery.WindowsDpapiSessionRecoveryProtector());
        internal static readonly EncryptedSessionHistory History = new EncryptedSessionHistory(System.IO.Path.Combine(Root,"History"), new SsmsExtension.SessionRecovery.WindowsDpapiSessionRecoveryProtector());
        private static ProductivityProfile current;
        /// <summary>
        /// Reads the cache without the gate and returns null before the first load. The first exact
        /// server and database match wins, compared case-insensitively.
        /// </summary>
        internal static string EnvironmentFor(string server,string database) { var profile=current; return profile?.Environments.FirstOrDefault(item=>string.Equals(item.Server,server,StringComparison.OrdinalIgnoreCase)&&string.Equals(item.Database,database,StringComparison.OrdinalIgnoreCase))?.Label; }
        /// <summary>
        /// Loads from disk only once per process and publishes its snippets. The encode/decode
        /// round trip hands each caller a separate copy, so edits never touch the cache.
        /// </summary>
        internal static async System.Threading.Tasks.Task<ProductivityProfile> LoadAsync() { await Gate.WaitAsync().ConfigureAwait(false); try { if (current == null) { current = await System.Threading.Tasks.Task.Run(() => Store.Load()).ConfigureAwait(false); SqlUserSnippetCatalog.Update(current.Snippets); } return ProductivityProfileStore.Decode(ProductivityProfileStore.Encode(current)); } finally { Gate.Release(); } }
        /// <summary>
        /// The copy is validated before the gate is taken, so an invalid profile throws without
        /// touching disk. Cache and catalog change only after the write succeeds, and Changed is
        /// raised outside the gate.
        /// </summary>
        internal static async System.Threading.Tasks.Task SaveAsync(ProductivityProfile profile) { var copy = ProductivityProfileStore.Decode(ProductivityProfileStore.Encode(profile)); await Gate.WaitAsync().ConfigureAwait(false); try { await System.Threading.Tasks.Task.Run(() => Store.Save(copy)).ConfigureAwait(false); current = copy; SqlUserSnippetCatalog.Update(copy.Snippets); } finally { Gate.Release(); } Changed?.Invoke(); }
    }
}
