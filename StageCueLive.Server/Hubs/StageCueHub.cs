using Microsoft.AspNetCore.SignalR;
using StageCueLive.Server.Services;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Hubs;

/// <summary>
/// The tablets' hub at /hubs/stagecue. CueBroadcaster sends CurrentCueChanged to every connection;
/// a tablet says who it is with RegisterClient and is sent the live cue right away.
/// </summary>
public sealed class StageCueHub : Hub
{
    private readonly ConnectedClientsTracker _clients;
    private readonly CueBroadcaster _broadcaster;

    public StageCueHub(ConnectedClientsTracker clients, CueBroadcaster broadcaster)
    {
        _clients = clients;
        _broadcaster = broadcaster;
    }

    public Task RegisterClient(string label, string? role)
    {
        _clients.Add(Context.ConnectionId, label, Enum.TryParse<MusicianRole>(role, out var parsed) ? parsed : null);
        return Clients.Caller.SendAsync("CurrentCueChanged", _broadcaster.BuildCurrentCue());
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _clients.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
