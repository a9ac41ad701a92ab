/*
 * Shows panels for the band roster and the connected devices, and redraws them whenever Clients
 * raises Changed. A device is tied to a band member only by its display name, which must match
 * "Name (Role)". Clients whose name matches no musician in Store.Current are listed under Others.
 */
using Microsoft.AspNetCore.Components;
using StageCueLive.Server.Services;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.Dashboard;

public partial class DashboardSidePanels : ComponentBase, IDisposable
{
    [Parameter]
    public Song? BrowsedSong { get; set; }

    [Parameter]
    public List<Song> Songs { get; set; } = [];

    protected override void OnInitialized()
    {
        Clients.Changed += OnClientsChanged;
    }

    public void Dispose()
    {
        // Pairs with the subscription in OnInitialized, so Clients stops redrawing this panel once
        // it is disposed.
        Clients.Changed -= OnClientsChanged;
    }

    private void OnClientsChanged()
    {
        // The redraw goes through InvokeAsync so that StateHasChanged runs on the component's
        // dispatcher, whichever thread raised Changed.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// How many devices are connected as this band member.
    /// </summary>
    private int DevicesOf(Musician musician) =>
        Clients.ConnectedClients.Count(c => c.DisplayName == ClientName(musician));

    /// <summary>Clients connected as someone who isn't in the roster.</summary>
    private List<ConnectedClient> Others
    {
        get
        {
            var names = Store.Current.Musicians.Select(ClientName).ToHashSet();
            return [.. Clients.ConnectedClients.Where(c => !names.Contains(c.DisplayName))];
        }
    }

    private static string ClientName(Musician musician) => $"{musician.Name} ({musician.Role})";

    private void SetAway(Musician musician, ChangeEventArgs e)
    {
        // A checked box means the musician is present: only a value of true clears Away, and any
        // other value sets it.
        musician.Away = e.Value is not true;
        Store.NotifyChanged();
    }
}
