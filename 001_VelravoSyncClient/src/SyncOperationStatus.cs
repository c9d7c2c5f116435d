/*
 * Holds the status strings stored on operations; the PENDING: prefixed forms combine a pending
 * state with its final outcome.
 */
namespace Velravo.Sync.Client
{
    public static class SyncOperationStatus
    {
        public const string Active = "ACTIVE";
        public const string Pending = "PENDING";
        public const string Sync = "SYNC";
        public const string Done = "DONE";
        public const string ErrorConflict = "ERROR-CONFLICT";
        public const string ErrorTimeout = "ERROR-TIMEOUT";
        public const string PendingDone = "PENDING:DONE";
        public const string PendingErrorConflict = "PENDING:ERROR-CONFLICT";
    }
}
