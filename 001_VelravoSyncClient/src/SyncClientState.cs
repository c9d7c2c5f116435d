/*
 * Captures an immutable-style snapshot of sync progress. It pairs an enum state and a connection
 * flag with counts of operations in Sync, Active and Pending status. It then derives from these
 * whether everything is synched or the state is an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velravo.Sync.Client
{
    public class SyncClientState
    {
        /// <summary>
        /// Default and InProgress are aliases with the same values as Idle and Synching, and
        /// ClientConflict shares ClientErrorConflict's value, so switches and comparisons treat
        /// each pair as one state.
        /// </summary>
        public enum State
        {
            Idle,
            Synching,
            Default = Idle,
            InProgress = Synching,
            
            ClientSent,
            ClientReceived,
            ClientDone,

            ClientErrorConflict,
            ClientErrorTimeout,
            ClientConflict = ClientErrorConflict,

            ServerReceived,
            ServerSynched,
        }

        public SyncClientState(State state, bool isConnected, List<SyncOperation> operations = null, string id = null, string operationKey = null)
        {
            this.SyncState = state;
            this.IsConnected = isConnected;
            this.ClientOperationId = id;
            this.ClientOperationKey = operationKey;

            // Without an operations list all three counts stay zero, so a connected snapshot built
            // without operations reports IsSynched as true.
            if (operations != null)
            {
                this.ActiveCount = this.GetActiveCount(operations);
                this.PendingCount = this.GetPendingCount(operations);
                this.SyncCount = this.GetSyncCount(operations);
            }
        }

        public State SyncState;

        public bool IsConnected { get; set; }
        public int SyncCount { get; set; }
        public int ActiveCount { get; set; }
        public int PendingCount { get; set; }
        public string ClientOperationId { get; set; }
        public string ClientOperationKey { get; set; }

        /// <summary>
        /// True only when connected and no operation is waiting in Sync, Active or Pending status;
        /// for example one Active operation makes it false even while connected.
        /// </summary>
        public bool IsSynched => this.IsConnected && this.SyncCount == 0 && this.ActiveCount == 0 && this.PendingCount == 0;

        public bool IsError =>
            this.SyncState == SyncClientState.State.ClientErrorConflict ||
            this.SyncState == SyncClientState.State.ClientErrorTimeout;

        public override string ToString()
        {
            return $"[SyncClientState: " +
                $"SyncState: = { this.SyncState }, " +
                $"IsSynched = { this.IsSynched }, " +
                $"IsError = {this.IsError}, " +
                $"Connected = { this.IsConnected }," +
                $"\n            SyncCount = { this.SyncCount }, ActiveCount = { this.ActiveCount }, PendingCount = { this.PendingCount }," +
                $"\n            OperationId = { this.ClientOperationId }, OperationKey = { this.ClientOperationKey }]";
        }

        private int GetActiveCount(List<SyncOperation> operations) => operations.Where((o) => o.Status == SyncOperationStatus.Active).Count();
        /// <summary>
        /// Pending operations whose Id is the empty-Guid string are left out of this count.
        /// </summary>
        private int GetPendingCount(List<SyncOperation> operations) => operations.Where((o) => o.Status == SyncOperationStatus.Pending && o.Id != Guid.Empty.ToString()).Count();
        private int GetSyncCount(List<SyncOperation> operations) => operations.Where((o) => o.Status == SyncOperationStatus.Sync).Count();
    }
}
