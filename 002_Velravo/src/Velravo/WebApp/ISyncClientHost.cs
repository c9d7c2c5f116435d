/*
 * Contract for any object that exposes an ISyncClient to callers.
 */
using Velravo.Sync.Client;

namespace Velravo.WebApp
{
    public interface ISyncClientHost
    {
        ISyncClient SyncClient { get; }
    }
}
