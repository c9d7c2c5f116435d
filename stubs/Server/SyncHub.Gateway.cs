// Stand-in for the gateways the sync hub reaches over MQTT: a gateway behind the hub is plain. A
// gateway the user holds whose entry in devices.json says "connected": true is connected; any other
// is not. What a connected gateway answers is in its entry too:
//   "addBliss2": [ { "currentStatus": 2, "percentage": 50 }, { "currentStatus": 4, "address": "0C:0B:0A", "data": "<Bliss2Data JSON>" } ]
// the updates it streams while a thermostat is added (008's Bliss2AddUpdate; currentStatus 0 Error,
// 2 Added, 3 Configuring, 4 Completed), in order;
//   "addActuator": [ ... ] likewise for an actuator (008's ActuatorAddUpdate; 5 InvalidSignature);
//   "commandReplies": [ "04", "06" ]: the reply (hex) to each command sent, in order (4 done,
//   5 invalid command, 6 sub-GHz error); once they are used up, a command gets no reply.
// The commands a gateway is sent are kept in its entry, as hex, under "commandsSent".
// - IsGatewayConnected(Guid): streams whether the gateway is connected.
// - AddBliss2(Guid), AddActuator(name, Guid, address, settings): stream the gateway's updates; a
//   gateway not connected streams none.
// - SendGatewayCommand(Guid, address, byte[]): streams the gateway's reply to the command, if any.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

partial class SyncHub
{
    public async IAsyncEnumerable<bool> IsGatewayConnected(Guid gatewayHandle)
    {
        yield return ConnectedGateway(gatewayHandle) != null;
        await Task.CompletedTask;
    }

    public async IAsyncEnumerable<JsonElement> AddBliss2(Guid gatewayHandle, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var gateway = ConnectedGateway(gatewayHandle);
        if (gateway != null && gateway.Extra.TryGetValue("addBliss2", out var updates) && updates.ValueKind == JsonValueKind.Array)
        {
            foreach (var update in updates.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return update;
            }
        }
        await Task.CompletedTask;
    }

    public async IAsyncEnumerable<JsonElement> AddActuator(string name, Guid gatewayHandle, string address, string settings, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var gateway = ConnectedGateway(gatewayHandle);
        if (gateway != null && gateway.Extra.TryGetValue("addActuator", out var updates) && updates.ValueKind == JsonValueKind.Array)
        {
            foreach (var update in updates.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return update;
            }
        }
        await Task.CompletedTask;
    }

    public async IAsyncEnumerable<byte[]> SendGatewayCommand(Guid gatewayHandle, string address, byte[] command)
    {
        var gateway = ConnectedGateway(gatewayHandle);
        byte[] reply = null;
        if (gateway != null)
        {
            lock (Account)
            {
                var sent = gateway.Extra.TryGetValue("commandsSent", out var held) ? held.EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                gateway.Extra["commandsSent"] = JsonSerializer.SerializeToElement(sent.Append(Convert.ToHexString(command)));
                var replies = gateway.Extra.TryGetValue("commandReplies", out var list) ? list.EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                if (replies.Count > 0)
                {
                    reply = Convert.FromHexString(replies[0]);
                    gateway.Extra["commandReplies"] = JsonSerializer.SerializeToElement(replies.Skip(1));
                }
            }
        }
        if (reply != null)
        {
            yield return reply;
        }
        await Task.CompletedTask;
    }

    // The user's gateway when its entry says it is connected, else null.
    HeldDevice ConnectedGateway(Guid gatewayHandle)
    {
        var account = Account;
        lock (account)
        {
            return account.Devices.FirstOrDefault(x => x.Tag == "GATEWAY" && !x.IsDeleted && Guid.TryParse(x.Handle, out var handle) && handle == gatewayHandle
                && x.Extra != null && x.Extra.TryGetValue("connected", out var connected) && connected.ValueKind == JsonValueKind.True);
        }
    }
}
