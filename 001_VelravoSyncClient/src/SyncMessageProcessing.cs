/*
 * Lists the per-message decisions; the base delegate's default is Process.
 */
namespace Velravo.Sync.Client
{
    public enum SyncMessageProcessing
    {
        Skip,
        Process,
        Commit,
        Rollback
    }
}
