// Stand-in for the RemoteShare relay server, which this repository does not hold. It pairs a viewer
// with an online host by ID and forwards every frame between the two unchanged (see DESIGN.md,
// "Relay wire contract"). It keeps no state beyond the hosts that are online now.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RemoteShare.Protocol;

namespace RemoteShare.Stubs;

public sealed class RelayServer
{
    private sealed class Peer(WebSocket socket)
    {
        public readonly WebSocket Socket = socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public string? HostId;
        public Peer? Partner;
    }

    private readonly ConcurrentDictionary<string, Peer> _hosts = new();
    private readonly object _pairing = new();

    /// <summary>Starts the relay on the address given by --urls (default http://127.0.0.1:5080), WebSocket at any path.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var relay = new RelayServer();
        app.UseWebSockets();
        app.Run(async ctx =>
        {
            if (ctx.WebSockets.IsWebSocketRequest) await relay.HandleAsync(await ctx.WebSockets.AcceptWebSocketAsync());
            else ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
        });
        await app.StartAsync();
        return app;
    }

    private async Task HandleAsync(WebSocket socket)
    {
        var me = new Peer(socket);
        try
        {
            while (await ReceiveAsync(socket) is { } message)
            {
                var (type, payload) = Frame.Decode(message);
                if (type == MessageType.RegisterHost && me.Partner is null)
                {
                    me.HostId = Frame.DecodeJson<RegisterHostMsg>(payload).DesiredId;
                    _hosts[me.HostId] = me;
                    await SendAsync(me, Frame.EncodeJson(MessageType.RegisterHostResult, new RegisterHostResultMsg(me.HostId)));
                }
                else if (type == MessageType.ConnectRequest && me.Partner is null)
                {
                    var hostId = Frame.DecodeJson<ConnectRequestMsg>(payload).HostId;
                    string reason = "";
                    lock (_pairing)
                    {
                        if (!_hosts.TryGetValue(hostId, out var host)) reason = "Host is not online.";
                        else if (host.Partner is not null) reason = "Host is busy.";
                        else (me.Partner, host.Partner) = (host, me);
                    }
                    await SendAsync(me, Frame.EncodeJson(MessageType.ConnectResult, new ConnectResultMsg(reason == "", reason)));
                    if (me.Partner is { } joined) await SendAsync(joined, Frame.Encode(MessageType.PeerJoined, []));
                }
                else if (me.Partner is { } partner)
                {
                    await SendAsync(partner, message);
                }
            }
        }
        catch (Exception) { /* a peer that vanishes mid-message is handled as one that left */ }
        finally
        {
            if (me.HostId is { } id) _hosts.TryRemove(new KeyValuePair<string, Peer>(id, me));
            Peer? left;
            lock (_pairing)
            {
                left = me.Partner;
                if (left is not null) left.Partner = null;
                me.Partner = null;
            }
            if (left is not null)
            {
                try { await SendAsync(left, Frame.Encode(MessageType.PeerLeft, [])); } catch (Exception) { }
            }
        }
    }

    /// <summary>Reads one whole WebSocket message; null once the peer closes.</summary>
    private static async Task<byte[]?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return message.ToArray();
    }

    private static async Task SendAsync(Peer peer, byte[] frame)
    {
        await peer.SendLock.WaitAsync();
        try { await peer.Socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None); }
        finally { peer.SendLock.Release(); }
    }
}
