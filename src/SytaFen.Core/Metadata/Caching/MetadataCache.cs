/*
 * Defines the identity and the lifetime and size limits for cached database metadata. A
 * MetadataCacheKey is built from a connection context's server, database identifier and name,
 * login and effective user. Two keys are equal only when all five strings match by ordinal,
 * case-sensitive comparison. MetadataCacheProfile validates a time-to-live and two item limits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using SytaFen.Core.Context;

namespace SytaFen.Core.Metadata.Caching
{
    public sealed class MetadataCacheKey : IEquatable<MetadataCacheKey>
    {
        private static readonly StringComparer Comparer = StringComparer.Ordinal;
        private MetadataCacheKey(string server,string databaseIdentifier,string databaseName,string login,string effectiveUser)
        {
            Server=server; DatabaseIdentifier=databaseIdentifier; DatabaseName=databaseName; Login=login; EffectiveUser=effectiveUser;
        }
        public string Server { get; }
        public string DatabaseIdentifier { get; }
        public string DatabaseName { get; }
        public string Login { get; }
        public string EffectiveUser { get; }
        /// <summary>
        /// Database and EffectiveIdentity are alternate names for DatabaseName and EffectiveUser.
        /// </summary>
        public string Database => DatabaseName;
        public string EffectiveIdentity => EffectiveUser;
        /// <summary>
        /// Only a connection with a complete metadata context can produce a key; a null or
        /// incomplete connection throws instead.
        /// </summary>
        public static MetadataCacheKey From(ConnectionContextInfo connection)
        {
            if(connection==null) throw new ArgumentNullException(nameof(connection));
            if(!connection.IsMetadataAvailable) throw new ArgumentException("A complete metadata context is required.",nameof(connection));
            return new MetadataCacheKey(connection.Server,connection.DatabaseIdentifier,connection.DatabaseName,connection.Login,connection.EffectiveUser);
        }
        public bool Equals(MetadataCacheKey other) => other!=null
            && Comparer.Equals(Server,other.Server)
            && Comparer.Equals(DatabaseIdentifier,other.DatabaseIdentifier)
            && Comparer.Equals(DatabaseName,other.DatabaseName)
            && Comparer.Equals(Login,other.Login)
            && Comparer.Equals(EffectiveUser,other.EffectiveUser);
        public override bool Equals(object obj) => Equals(obj as MetadataCacheKey);
        /// <summary>
        /// Combines the five ordinal hashes by repeated multiply-by-397 and XOR, over the same
        /// fields Equals compares, so equal keys hash alike.
        /// </summary>
        public override int GetHashCode()=>(((((Comparer.GetHashCode(Server)*397)^Comparer.GetHashCode(DatabaseIdentifier))*397
            ^Comparer.GetHashCode(DatabaseName))*397^Comparer.GetHashCode(Login))*397^Comparer.GetHashCode(EffectiveUser));
    }
    public sealed class MetadataCacheProfile
    {
        public MetadataCacheProfile(TimeSpan timeToLive,int maximumContexts,int maximumSnapshotItems)
        {
            // The lifetime must be positive and finite, and both limits must be at least 1.
            if(timeToLive <= TimeSpan.Zero || timeToLive==Timeout.InfiniteTimeSpan)
                throw new ArgumentOutOfRangeException(nameof(timeToLive));
            if(maximumContexts <= 0) throw new ArgumentOutOfRangeException(nameof(maximumContexts));
            if(maximumSnapshotItems <= 0) throw new ArgumentOutOfRangeException(nameof(maximumSnapshotItems));
            TimeToLive = timeToLive; MaximumContexts = maximumContexts; MaximumSnapshotItems = maximumSnapshotItems;
        }
        public TimeSpan TimeToLive { get; }
        public int MaximumContexts { get; }
        public int MaximumSnapshotItems { get; }
        /// <summary>
        /// The shared default uses a five-minute lifetime and at most two contexts.
        /// </summary>
        public static readonly MetadataCacheProfile Default=new MetadataCacheProfile(TimeSpan.FromMinutes(5),2,104320);
    }
}
