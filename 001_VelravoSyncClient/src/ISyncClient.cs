/*
 * Defines the connection-level contract: the hub connection, start, connect, disconnect and sync
 * calls, and a StateChanged event that reports SyncClientState snapshots.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace Velravo.Sync.Client
{
    public interface ISyncClient
    {
        event EventHandler<SyncClientState> StateChanged;

        HubConnection Connection { get; set; }

        Task Start(System.Threading.CancellationToken stoppingToken);
        Task Connect(bool syncOnConnect);
        Task Disconnect();
        Task Sync();
    }
}
