/*
 * Turns recovery sessions into JSON with DataContractJsonSerializer, in two layers. The payload
 * holds the session and all tab fields; Save encrypts it. The envelope holds the format version,
 * session id, save time, tab count and the ciphertext as Base64. On load the envelope is checked
 * first. The decrypted payload must then match the envelope's id, time string and tab count, and
 * each tab's content hash must match the stored one. Only format version 1 is accepted in either
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SytaFen.Core.SessionRecovery
{
    internal static class SessionRecoverySerializer
    {
        internal static byte[] SerializePayload(SessionRecoverySession session)
            => Serialize(SessionPayload.FromSession(session), typeof(SessionPayload));

        /// <summary>
        /// The save time is written as a round-trip "O" string with the invariant culture. The
        /// payload writes the same string, so the ordinal comparison in TryDeserializePayload can
        /// match.
        /// </summary>
        internal static byte[] SerializeEnvelope(SessionRecoverySession session, byte[] encryptedPayload)
            => Serialize(new EnvelopePayload
            {
                FormatVersion = 1,
                SessionId = session.SessionId,
                SavedAtUtc = session.SavedAtUtc.ToString("O", CultureInfo.InvariantCulture),
                TabCount = session.Tabs.Count,
                EncryptedPayload = Convert.ToBase64String(encryptedPayload)
            }, typeof(EnvelopePayload));

        internal static bool TryDeserializeEnvelope(
            byte[] bytes,
            out EnvelopePayload envelope,
            out SessionRecoveryLoadStatus status)
        {
            envelope = null;
            // The status starts as CorruptEnvelope, so every false return reports it except the
            // version check below.
            status = SessionRecoveryLoadStatus.CorruptEnvelope;
            if (bytes == null || bytes.Length == 0) return false;
            try
            {
                envelope = (EnvelopePayload)Deserialize(bytes, typeof(EnvelopePayload));
                // 67108864 characters is 64 MiB, the Base64 size of the 48 MiB ciphertext limit.
                if (envelope == null ||
                    string.IsNullOrWhiteSpace(envelope.SessionId) ||
                    string.IsNullOrWhiteSpace(envelope.SavedAtUtc) ||
                    envelope.TabCount < 0 ||
                    string.IsNullOrWhiteSpace(envelope.EncryptedPayload) ||
                    envelope.EncryptedPayload.Length > 67108864L)
                {
                    envelope = null;
                    return false;
                }
                // The version is checked only after the required fields. A wrong version with a
                // missing field is reported as corrupt, and only a wrong version with all fields
                // present is reported as UnsupportedFormat.
                if (envelope.FormatVersion != 1)
                {
                    status = SessionRecoveryLoadStatus.UnsupportedFormat;
                    return false;
                }
                status = SessionRecoveryLoadStatus.Success;
                return true;
            }
            catch (Exception)
            {
                // Malformed JSON or a bad cast ends here as CorruptEnvelope.
                envelope = null;
                return false;
            }
        }

        internal static bool TryDeserializePayload(byte[] bytes, EnvelopePayload envelope, out SessionRecoverySession session)
        {
            session = null;
            try
            {
                var payload = (SessionPayload)Deserialize(bytes, typeof(SessionPayload));
                // The id and time must equal the envelope's strings exactly, and the tab counts
                // must agree. For example, an envelope with 3 tabs and a payload with 2 fails. The
                // time string must also parse with the "O" format.
                if (payload == null ||
                    payload.FormatVersion != 1 ||
                    !string.Equals(payload.SessionId, envelope.SessionId, StringComparison.Ordinal) ||
                    !string.Equals(payload.SavedAtUtc, envelope.SavedAtUtc, StringComparison.Ordinal) ||
                    payload.Tabs == null ||
                    payload.Tabs.Length != envelope.TabCount ||
                    !DateTimeOffset.TryParseExact(payload.SavedAtUtc, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var savedAtUtc))
                    return false;
                var tabs = new List<SessionRecoveryTabState>(payload.Tabs.Length);
                foreach (var tab in payload.Tabs)
                {
                    // One null tab or a tab with a blank id rejects the whole payload.
                    if (tab == null || string.IsNullOrWhiteSpace(tab.RecoveryTabId)) return false;
                    var state = tab.ToState();
                    // The ContentHash of the rebuilt state must equal the stored hash exactly
                    // (ordinal comparison); any mismatch rejects the whole payload.
                    if (!string.Equals(state.ContentHash, tab.ContentHash, StringComparison.Ordinal))
                        return false;
                    tabs.Add(state);
                }
                session = new SessionRecoverySession(payload.SessionId, savedAtUtc, tabs);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] Serialize(object value, Type type)
        {
            // A new serializer is built on each call for the given type.
            var serializer = new DataContractJsonSerializer(type);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        private static object Deserialize(byte[] bytes, Type type)
        {
            var serializer = new DataContractJsonSerializer(type);
            // The stream wraps the input bytes as read-only and does not copy them.
            using (var stream = new MemoryStream(bytes, false))
            {
                return serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// The member names and orders fix the JSON keys and their order. This type is internal
        /// because the repository reads EncryptedPayload directly.
        /// </summary>
        [DataContract]
        internal sealed class EnvelopePayload
        {
            [DataMember(Name = "formatVersion", Order = 1)] public int FormatVersion { get; set; }
            [DataMember(Name = "sessionId", Order = 2)] public string SessionId { get; set; }
            [DataMember(Name = "savedAtUtc", Order = 3)] public string SavedAtUtc { get; set; }
            [DataMember(Name = "tabCount", Order = 4)] public int TabCount { get; set; }
            [DataMember(Name = "encryptedPayload", Order = 5)] public string EncryptedPayload { get; set; }
        }

        [DataContract]
        private sealed class SessionPayload
        {
            [DataMember(Name = "formatVersion", Order = 1)] public int FormatVersion { get; set; }
            [DataMember(Name = "sessionId", Order = 2)] public string SessionId { get; set; }
            [DataMember(Name = "savedAtUtc", Order = 3)] public string SavedAtUtc { get; set; }
            [DataMember(Name = "tabs", Order = 4)] public TabPayload[] Tabs { get; set; }

            internal static SessionPayload FromSession(SessionRecoverySession session)
            {
                return new SessionPayload
                {
                    FormatVersion = 1,
                    SessionId = session.SessionId,
                    SavedAtUtc = session.SavedAtUtc.ToString("O", CultureInfo.InvariantCulture),
                    Tabs = session.Tabs.Select(TabPayload.FromState).ToArray()
                };
            }
        }

        [DataContract]
        private sealed class TabPayload
        {
            [DataMember(Name = "recoveryTabId", Order = 1)] public string RecoveryTabId { get; set; }
            [DataMember(Name = "tabOrder", Order = 2)] public int TabOrder { get; set; }
            [DataMember(Name = "documentKind", Order = 3)] public string DocumentKind { get; set; }
            [DataMember(Name = "sqlText", Order = 4)] public string SqlText { get; set; }
            [DataMember(Name = "isFileBacked", Order = 5)] public bool IsFileBacked { get; set; }
            [DataMember(Name = "filePath", Order = 6)] public string FilePath { get; set; }
            [DataMember(Name = "isDirty", Order = 7)] public bool IsDirty { get; set; }
            [DataMember(Name = "caretPosition", Order = 8)] public int CaretPosition { get; set; }
            [DataMember(Name = "selectionStart", Order = 9)] public int SelectionStart { get; set; }
            [DataMember(Name = "selectionLength", Order = 10)] public int SelectionLength { get; set; }
            [DataMember(Name = "serverName", Order = 11)] public string ServerName { get; set; }
            [DataMember(Name = "databaseName", Order = 12)] public string DatabaseName { get; set; }
            [DataMember(Name = "contentHash", Order = 13)] public string ContentHash { get; set; }
            [DataMember(Name = "hasDocumentName", Order = 14)] public bool HasDocumentName { get; set; }
            [DataMember(Name = "hasMoniker", Order = 15)] public bool HasMoniker { get; set; }
            [DataMember(Name = "monikerClass", Order = 16)] public string MonikerClass { get; set; }

            internal static TabPayload FromState(SessionRecoveryTabState tab)
            {
                return new TabPayload
                {
                    RecoveryTabId = tab.RecoveryTabId,
                    TabOrder = tab.TabOrder,
                    DocumentKind = tab.DocumentKind,
                    SqlText = tab.SqlText,
                    IsFileBacked = tab.IsFileBacked,
                    FilePath = tab.FilePath,
                    IsDirty = tab.IsDirty,
                    CaretPosition = tab.CaretPosition,
                    SelectionStart = tab.SelectionStart,
                    SelectionLength = tab.SelectionLength,
                    ServerName = tab.ServerName,
                    DatabaseName = tab.DatabaseName,
                    ContentHash = tab.ContentHash,
                    HasDocumentName = tab.HasDocumentName,
                    HasMoniker = tab.HasMoniker,
                    MonikerClass = tab.MonikerClass.ToString()
                };
            }

            internal SessionRecoveryTabState ToState()
            {
                // Identity is derived from FilePath, using File.Exists, which checks the disk
                // during load. Its moniker class replaces only an Unknown stored value, and its
                // flags are OR-ed with the stored ones, so a stored true is never cleared.
                var legacyIdentity = SessionRecoveryDocumentIdentity.Classify(FilePath, File.Exists, false, false);
                var monikerClass = ParseMonikerClass(MonikerClass);
                if (monikerClass == SessionRecoveryMonikerClass.Unknown &&
                    legacyIdentity.MonikerClass != SessionRecoveryMonikerClass.Unknown)
                    monikerClass = legacyIdentity.MonikerClass;
                return new SessionRecoveryTabState(
                    RecoveryTabId,
                    TabOrder,
                    DocumentKind,
                    SqlText,
                    IsFileBacked,
                    FilePath,
                    IsDirty,
                    CaretPosition,
                    SelectionStart,
                    SelectionLength,
                    ServerName,
                    DatabaseName,
                    HasDocumentName || legacyIdentity.HasDocumentName,
                    HasMoniker || legacyIdentity.HasMoniker,
                    monikerClass);
            }

            /// <summary>
            /// Enum names are parsed ignoring case. Null, empty or unrecognised text gives Unknown.
            /// </summary>
            private static SessionRecoveryMonikerClass ParseMonikerClass(string value)
                => Enum.TryParse(value, true, out SessionRecoveryMonikerClass result)
                    ? result
                    : SessionRecoveryMonikerClass.Unknown;
        }
    }
}
