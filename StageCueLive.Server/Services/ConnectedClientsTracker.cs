using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>What the presence tracker knows about one connected browser.</summary>
public readonly record struct ConnectedClient(string DisplayName, MusicianRole? Role);

/// <summary>
/// Tracks which display names are currently connected to the server.
///
/// Keyed by SignalR ConnectionId so reconnects and multi-tab connections
/// always evict the right entry: each browser registers its own unique
/// ConnectionId with its latest displayName and role.
/// </summary>
public class ConnectedClientsTracker
{
    private readonly Dictionary<string, ConnectedClient> _clients = new();
    private readonly object _lock = new();
    private readonly ILogger<ConnectedClientsTracker> _logger;

    /// <summary>Fires whenever the set of connected clients is updated.</summary>
    public event Action? Changed;

    public ConnectedClientsTracker(ILogger<ConnectedClientsTracker> logger)
    {
        _logger = logger;
    }

    /// <summary>Distinct display names currently connected (a name shows once even with several browsers).</summary>
    public IReadOnlyList<string> ConnectedDisplayNames
    {
        get
        {
            // The lock covers the copy; callers get a snapshot list, not a live view.
            lock (_lock)
                return _clients.Values.Select(c => c.DisplayName).Distinct().ToList();
        }
    }

    /// <summary>One entry per connected browser, carrying the role it reported; a name counts once even with several browsers (first role wins).</summary>
    public IReadOnlyList<ConnectedClient> ConnectedClients
    {
        get
        {
            lock (_lock)
                return _clients.Values.GroupBy(c => c.DisplayName).Select(g => g.First()).ToList();
        }
    }

    /// <summary>Record an ops connection (no role).</summary>
    public void Add(string connectionId, string displayName) => Add(connectionId, displayName, role: null);

    /// <summary>
    /// Record a musician connection with their role (latest wins on reconnect).
    /// </summary>
    public void Add(string connectionId, string displayName, MusicianRole? role)
    {
        lock (_lock)
        {
            // The same connection id re-registering overwrites its entry, so a reconnect updates
            // name and role.
            _clients[connectionId] = new(displayName, role);
            _logger.LogInformation("Add: connectionId={ConnectionId}, displayName='{DisplayName}', role={Role}. Tracked entries: [{Entries}]", connectionId, displayName, role, string.Join(", ", _clients.Select(kvp => kvp.Key + "='" + kvp.Value.DisplayName + "'")));
        }
        // Changed is raised outside the lock, so handlers can read the properties without
        // deadlocking.
        Changed?.Invoke();
    }

    /// <summary>Remove the client with the given SignalR connection id.</summary>
    public void Remove(string connectionId)
    {
        lock (_lock)
        {
            // Removing an unknown id is harmless; removedPerson is then default and the logged
            // name is null.
            var removed = _clients.Remove(connectionId, out var removedPerson);
            _logger.LogInformation("Remove called: connectionId={ConnectionId}, removed={Removed}, displayName='{DisplayName}'", connectionId, removed, removedPerson.DisplayName);
        }
        Changed?.Invoke();
    }
}
