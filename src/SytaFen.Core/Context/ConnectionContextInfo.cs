/*
 * Immutable, value-comparable snapshot of connection identity text supplied by the host, created
 * only through the FromHostValues overloads. Each value is trimmed, and a value that is too long,
 * contains control characters or matches separator or label patterns is replaced by an empty
 * string. The factory then sets a MetadataAvailability: any replaced value gives
 * MalformedHostContext, otherwise any empty value gives HostUnavailable. Ordinal equality over all
 * fields lets EditorContextRegistry tell whether a tab's connection changed.
 */
using System;

namespace SytaFen.Core.Context
{
    public sealed class ConnectionContextInfo : IEquatable<ConnectionContextInfo>
    {
        /// <summary>
        /// Applies to the trimmed text, so a 300-character value padded with spaces but 200
        /// characters after trimming is kept, while 257 trimmed characters are replaced.
        /// </summary>
        private const int MaximumValueLength = 256;

        private ConnectionContextInfo(
            string server,
            string databaseIdentifier,
            string databaseName,
            string login,
            string effectiveUser,
            MetadataAvailability metadataAvailability)
        {
            Server = server;
            DatabaseIdentifier = databaseIdentifier;
            DatabaseName = databaseName;
            Login = login;
            EffectiveUser = effectiveUser;
            MetadataAvailability = metadataAvailability;
        }

        public string Server { get; }
        public string DatabaseIdentifier { get; }
        public string DatabaseName { get; }
        public string Login { get; }
        public string EffectiveUser { get; }
        /// <summary>
        /// Database and EffectiveIdentity are aliases of DatabaseName and EffectiveUser, used by
        /// the three-argument factory's naming.
        /// </summary>
        public string Database => DatabaseName;
        public string EffectiveIdentity => EffectiveUser;
        public MetadataAvailability MetadataAvailability { get; }
        /// <summary>
        /// Only Available yields true; MalformedHostContext and HostUnavailable both report false.
        /// </summary>
        public bool IsMetadataAvailable => MetadataAvailability == MetadataAvailability.Available;

        /// <summary>
        /// Builds a normalized snapshot from host-owned values. Blank or malformed
        /// bounded metadata is retained as a safe empty/unavailable state. Callers
        /// are responsible for supplying approved, non-sensitive identity text.
        /// </summary>
        public static ConnectionContextInfo FromHostValues(
            string server,
            string database,
            string effectiveIdentity)
        {
            // Reuses database for both identifier and name, and effectiveIdentity for both login
            // and user, so one malformed input marks two fields.
            return FromHostValues(server, database, database, effectiveIdentity, effectiveIdentity);
        }

        public static ConnectionContextInfo FromHostValues(
            string server,
            string databaseIdentifier,
            string databaseName,
            string login,
            string effectiveUser)
        {
            var normalizedServer = Normalize(server, out var serverMalformed);
            var normalizedDatabaseIdentifier = Normalize(databaseIdentifier, out var identifierMalformed);
            var normalizedDatabaseName = Normalize(databaseName, out var nameMalformed);
            var normalizedLogin = Normalize(login, out var loginMalformed);
            var normalizedUser = Normalize(effectiveUser, out var userMalformed);
            // A single malformed field is enough to classify the whole snapshot as malformed.
            var hasMalformedField = serverMalformed || identifierMalformed || nameMalformed || loginMalformed || userMalformed;

            // Malformed is checked before emptiness. Example: server "a;b" with an empty database
            // gives MalformedHostContext, while server "srv" with an empty database gives
            // HostUnavailable.
            var availability = hasMalformedField
                ? MetadataAvailability.MalformedHostContext
                : string.IsNullOrEmpty(normalizedServer) || string.IsNullOrEmpty(normalizedDatabaseIdentifier) || string.IsNullOrEmpty(normalizedDatabaseName) || string.IsNullOrEmpty(normalizedLogin) || string.IsNullOrEmpty(normalizedUser)
                    ? MetadataAvailability.HostUnavailable
                    : MetadataAvailability.Available;

            // Rejected values are kept as empty strings, so none of the replaced text is stored.
            return new ConnectionContextInfo(normalizedServer, normalizedDatabaseIdentifier, normalizedDatabaseName, normalizedLogin, normalizedUser, availability);
        }

        public static ConnectionContextInfo Unavailable()
        {
            // Every null normalizes to empty without being malformed, so the result is always
            // HostUnavailable.
            return FromHostValues(null, null, null);
        }

        public bool Equals(ConnectionContextInfo other)
        {
            // Availability is compared as well as the text. Two snapshots with identical empty
            // fields still differ when one came from malformed input and the other from blank
            // input.
            return other != null
                && StringComparer.Ordinal.Equals(Server, other.Server)
                && StringComparer.Ordinal.Equals(DatabaseIdentifier, other.DatabaseIdentifier)
                && StringComparer.Ordinal.Equals(DatabaseName, other.DatabaseName)
                && StringComparer.Ordinal.Equals(Login, other.Login)
                && StringComparer.Ordinal.Equals(EffectiveUser, other.EffectiveUser)
                && MetadataAvailability == other.MetadataAvailability;
        }

        public override bool Equals(object obj) => Equals(obj as ConnectionContextInfo);

        /// <summary>
        /// Uses the same fields and ordinal comparer as Equals, so equal snapshots hash equally.
        /// Overflow wraps because of unchecked. The strings are never null here because Normalize
        /// maps null to empty.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = StringComparer.Ordinal.GetHashCode(Server);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(DatabaseIdentifier);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(DatabaseName);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(Login);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(EffectiveUser);
                return (hash * 397) ^ (int)MetadataAvailability;
            }
        }

        /// <summary>
        /// Null or whitespace is treated as missing, not malformed. Otherwise the trimmed value
        /// goes through the length check, the structure check and then a control-character scan.
        /// </summary>
        private static string Normalize(string value, out bool isMalformed)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                isMalformed = false;
                return string.Empty;
            }

            var trimmed = value.Trim();
            isMalformed = trimmed.Length > MaximumValueLength || HasUnsafeStructure(trimmed);
            // The loop runs only while nothing has been flagged, and stops at the first control
            // character found.
            for (var i = 0; i < trimmed.Length && !isMalformed; i++)
            {
                isMalformed = char.IsControl(trimmed[i]);
            }

            return isMalformed ? string.Empty : trimmed;
        }

        /// <summary>
        /// Flags any ';' or '=', a "://" sequence, or a leading "Bearer " in any case. For example,
        /// "srv=x" and "db;1" both return true.
        /// </summary>
        private static bool HasUnsafeStructure(string value)
        {
            if (value.IndexOf(';') >= 0
                || value.IndexOf('=') >= 0
                || value.IndexOf("://", StringComparison.Ordinal) >= 0
                || value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Matched case-insensitively anywhere in the value, so "My Password: x" returns true.
            var unsafeFragments = new[]
            {
                "password:", "pwd:", "token:", "credential:", "connection string:"
            };
            foreach (var fragment in unsafeFragments)
            {
                if (value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
