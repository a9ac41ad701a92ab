using Microsoft.AspNetCore.SignalR;
using StageCueLive.Server.Services;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Hubs;

/// <summary>
/// The tablets' hub at /hubs/stagecue. CueBroadcaster sends CurrentCueChanged to every connection;
/// a tablet says who it is with RegisterClient.
/// </summary>
public sealed class StageCueHub(ConnectedClientsTracker clients) : Hub
{
    public void RegisterClient(string label, string? role) =>
        clients.Add(Context.ConnectionId, label, Enum.TryParse<MusicianRole>(role, out var parsed) ? parsed : null);

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        clients.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
