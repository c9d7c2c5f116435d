/*
 * Exposes the sync client held by an implementing host.
 */
using Velravo.Sync.Client;

namespace Velravo.WebApp
{
    public interface ISyncClientHost
    {
        ISyncClient SyncClient { get; }
    }
}
