/*
 * Reports whether restoring one tab succeeded; instances come only from the two factories, so a
 * success never carries a failure and a failure never reports a restored connection context.
 */
namespace SytaFen.Core.SessionRecovery
{
    /// <summary>Represents an all-or-nothing tab restore outcome.</summary>
    public sealed class SessionRecoveryTabRestoreResult
    {
        private SessionRecoveryTabRestoreResult(bool succeeded, bool connectionContextRestored, SessionRecoveryFailure failure)
        {
            Succeeded = succeeded;
            ConnectionContextRestored = connectionContextRestored;
            Failure = failure;
        }

        public bool Succeeded { get; }
        public bool ConnectionContextRestored { get; }
        public SessionRecoveryFailure Failure { get; }

        /// <summary>
        /// The connection context flag defaults to false, for restores that had no connection to
        /// bring back.
        /// </summary>
        public static SessionRecoveryTabRestoreResult Success(bool connectionContextRestored = false)
        {
            return new SessionRecoveryTabRestoreResult(true, connectionContextRestored, null);
        }

        public static SessionRecoveryTabRestoreResult Failed(SessionRecoveryFailure failure)
        {
            return new SessionRecoveryTabRestoreResult(false, false, failure);
        }
    }
}
