using System;
namespace SytaFen.Core.Procedures
{
    public sealed class ProcedureSignatureLookupDiagnostics
    {
        internal ProcedureSignatureLookupDiagnostics(ProcedureSignatureLookupState state, bool keyPresent, bool tabIdMatched, bool connectionVersionMatched, Nullable<long> storedSnapshotVersion, long requestedSnapshotVersion, Nullable<long> storedConnectionVersion, long requestedConnectionVersion)
        {
            this.State = state;
            this.KeyPresent = keyPresent;
            this.TabIdMatched = tabIdMatched;
            this.ConnectionVersionMatched = connectionVersionMatched;
            this.StoredSnapshotVersion = storedSnapshotVersion;
            this.RequestedSnapshotVersion = requestedSnapshotVersion;
            this.StoredConnectionVersion = storedConnectionVersion;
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
