namespace SytaFen.Core.SessionRecovery
{
    /// <summary>
    /// RestoreMissingAsync passes any failed load status straight into its result and does not look
    /// at the open tabs.
    /// </summary>
    public enum SessionRecoveryLoadStatus
    {
        Success,
        NoSnapshot,
        CorruptEnvelope,
        UnsupportedFormat,
        DecryptionFailed,
        InvalidPayload,
        SizeLimitExceeded,
        StorageFailure
    }

    /// <summary>The rule that paired a saved tab with a live tab; None when no rule matched.</summary>
    public enum SessionRecoveryMatchRule { None, RecoveryLineage, FilePath, Content }

    /// <summary>What the document moniker of a tab points at.</summary>
    public enum SessionRecoveryMonikerClass { Unknown, FilePath }
}
