/*
 * Converts settings to and from JSON text with DataContractJsonSerializer, using SettingsPayload
 * as the wire shape. Serialize goes through ToPayload and decodes the stream bytes as UTF-8.
 * Deserialize reverses this and passes the payload to FromPayload, which upgrades the version and
 * validates the values.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SytaFen.Core.Settings
{
    /// <summary>Small versioned serializer for local SytaFen preferences.</summary>
    public static class SytaFenSettingsSerializer
    {
        public static string Serialize(SytaFenSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            var serializer = new DataContractJsonSerializer(typeof(SettingsPayload));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, settings.ToPayload());
                // The serializer writes UTF-8 into the stream, so decoding with UTF-8 gives back
                // the JSON text.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static SytaFenSettings Deserialize(string payload)
        {
            // The repository filters out blank text earlier, but direct callers get a
            // SerializationException here.
            if (string.IsNullOrWhiteSpace(payload)) throw new SerializationException("A SytaFen settings payload is required.");
            var serializer = new DataContractJsonSerializer(typeof(SettingsPayload));
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            // A null result from ReadObject is rejected by FromPayload's null check.
            using (var stream = new MemoryStream(bytes)) return SytaFenSettings.FromPayload((SettingsPayload)serializer.ReadObject(stream));
        }
    }

    /// <summary>
    /// The JSON keys come from the DataMember names, not from the property names. Members absent
    /// from older JSON keep their default 0 or false, which is why FromPayload overrides them by
    /// version.
    /// </summary>
    [DataContract]
    internal sealed class SettingsPayload
    {
        /// <summary>
        /// FromPayload reads this first to decide how to interpret the remaining members.
        /// </summary>
        [DataMember(Name = "version", Order = 1)] public int Version { get; set; }
        [DataMember(Name = "minimumPrefixLength", Order = 2)] public int MinimumPrefixLength { get; set; }
        [DataMember(Name = "triggerDelayMilliseconds", Order = 3)] public int TriggerDelayMilliseconds { get; set; }
        [DataMember(Name = "keywordCaseStyle", Order = 4)] public int KeywordCaseStyle { get; set; }
        [DataMember(Name = "commitOnEnter", Order = 5)] public bool CommitOnEnter { get; set; }
        [DataMember(Name = "procedureParameterMode", Order = 6)] public int ProcedureParameterMode { get; set; }
        [DataMember(Name = "enableSmartJoin", Order = 7)] public bool EnableSmartJoin { get; set; }
        [DataMember(Name = "enableSmartTemplates", Order = 8)] public bool EnableSmartTemplates { get; set; }
        [DataMember(Name = "completionMatching", Order = 9)] public int CompletionMatching { get; set; }
        [DataMember(Name = "automaticallySaveOpenSqlTabs", Order = 10)] public bool AutomaticallySaveOpenSqlTabs { get; set; }
        [DataMember(Name = "language", Order = 11)] public int Language { get; set; }
    }
}
