/*
 * Holds a read-only record of one procedure signature lookup: its outcome state, three match
 * flags, and the stored and requested snapshot and connection versions.
 */
using System;
namespace SytaFen.Core.Procedures
{
    public sealed class ProcedureSignatureLookupDiagnostics
    {
        /// <summary>
        /// Each argument is copied into one property, even where names differ: hasSignature goes to
        /// KeyPresent, hasAnySignatureForObject to TabIdMatched, and versionMatches to
        /// ConnectionVersionMatched. The stored versions are null when there is no stored value to
        /// report.
        /// </summary>
        internal ProcedureSignatureLookupDiagnostics(ProcedureSignatureLookupState state, bool hasSignature, bool hasAnySignatureForObject, bool versionMatches, Nullable<long> signatureVersion, long requestedVersion, Nullable<long> signatureConnectionVersion, long requestedConnectionVersion)
        {
            this.State = state;
            this.KeyPresent = hasSignature;
            this.TabIdMatched = hasAnySignatureForObject;
            this.ConnectionVersionMatched = versionMatches;
            this.StoredSnapshotVersion = signatureVersion;
            this.RequestedSnapshotVersion = requestedVersion;
            this.StoredConnectionVersion = signatureConnectionVersion;
            this.RequestedConnectionVersion = requestedConnectionVersion;
        }

        public ProcedureSignatureLookupState State
        {
            get;
        }

        public bool KeyPresent
        {
            get;
        }

        public bool TabIdMatched
        {
            get;
        }

        public bool ConnectionVersionMatched
        {
            get;
        }

        public Nullable<long> StoredSnapshotVersion
        {
            get;
        }

        public long RequestedSnapshotVersion
        {
            get;
        }

        public Nullable<long> StoredConnectionVersion
        {
            get;
        }

        public long RequestedConnectionVersion
        {
            get;
        }
    }
}
