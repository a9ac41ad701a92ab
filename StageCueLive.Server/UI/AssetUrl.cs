using StageCueLive.Shared;

namespace StageCueLive.Server.UI;

public static class AssetUrl
{
    /// <summary>The asset's URL with the app version, so browsers load it anew after an update.</summary>
    public static string Versioned(string path) => $"{path}?v={Uri.EscapeDataString(AppInfo.Version)}";
}
