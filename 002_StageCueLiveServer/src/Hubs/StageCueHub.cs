using Microsoft.AspNetCore.SignalR;
using StageCueLive.Server.Services;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Hubs;

/// <summary>
/// The tablets' hub at /hubs/stagecue. CueBroadcaster sends CurrentCueChanged to every connection;
/// a tablet says who it is with RegisterClient and is sent the live cue right away.
/// </summary>
public sealed class StageCueHub(ConnectedClientsTracker clients, CueBroadcaster broadcaster) : Hub
{
    public Task RegisterClient(string label, string? role)
    {
        clients.Add(Context.ConnectionId, label, Enum.TryParse<MusicianRole>(role, out var parsed) ? parsed : null);
        return Clients.Caller.SendAsync("CurrentCueChanged", broadcaster.BuildCurrentCue());
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        clients.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
