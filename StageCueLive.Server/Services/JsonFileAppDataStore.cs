using System.Text.Json;
using System.Text.Json.Serialization;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// Persists the app's single AppData instance to a JSON file on disk (appdata.json),
/// in a local data directory alongside the app. Automatically saves any time NotifyChanged
/// is called after a change. This replaces what would otherwise require a database -
/// see IAppDataStore.
/// </summary>
public class JsonFileAppDataStore : IAppDataStore
{
    /// <summary>
    /// Enums are written as names, so reordering enum members won't corrupt stored files, but
    /// renaming them will.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _filePath;
    private readonly ILogger<JsonFileAppDataStore> _logger;
    /// <summary>
    /// Guards Current and the file together so a save never serializes a half-swapped instance.
    /// </summary>
    private readonly object _writeLock = new();

    public AppData Current { get; private set; }

    /// <summary>
    /// Fires whenever Current is replaced or saved to disk - both for local edits made through
    /// this service's own UI and for remote changes applied from another device over SignalR.
    /// Any component displaying Current should subscribe and call StateHasChanged to stay in
    /// sync. Invoked on the thread that made the change; subscribers that need UI thread-safety
    /// should marshal as needed or rely on Blazor Server's per-circuit SynchronizationContext.
    /// </summary>
    public event Action? Changed;

    public JsonFileAppDataStore(string dataDirectory, ILogger<JsonFileAppDataStore> logger)
    {
        _logger = logger;
        // Creates the directory if absent; an existing one is left untouched.
        Directory.CreateDirectory(dataDirectory);
        _filePath = Path.Combine(dataDirectory, "appdata.json");
        Current = LoadOrCreateBlank();
    }

    /// <summary>
    /// Persists the current state to disk and notifies listeners. Call this after every mutation
    /// made through the add/edit/delete methods, so all data always reflects the latest
    /// possible state.
    /// </summary>
    public void NotifyChanged()
    {
        Save();
        // Raised even if Save failed and only logged, so listeners can see state that never
        // reached disk.
        Changed?.Invoke();
    }

    public string SerializeCurrent()
    {
        lock (_writeLock)
        {
            return JsonSerializer.Serialize(Current, SerializerOptions);
        }
    }

    /// <summary>
    /// Returns null if the JSON can't be parsed rather than throwing, so a malformed payload
    /// doesn't crash the caller.
    /// </summary>
    public static AppData? TryDeserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<AppData>(json, SerializerOptions);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions still reach the caller.
            return null;
        }
    }

    /// <summary>
    /// Replaces Current wholesale (overwrite everything local) and notifies. Uses the same pattern
    /// as add/edit/delete: mutate locally then save once.
    /// </summary>
    public void ReplaceData(AppData data)
    {
        lock (_writeLock)
        {
            Current = data;
        }

        NotifyChanged();
    }

    private AppData LoadOrCreateBlank()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                var json = File.ReadAllText(_filePath);
                // A file holding the JSON literal null deserializes to null and falls through to a
                // blank start.
                var data = JsonSerializer.Deserialize<AppData>(json, SerializerOptions);
                if (data != null)
                {
                    _logger.LogInformation("Loaded app data from {Path}", _filePath);
                    return data;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load {Path}, starting from a blank app data set instead", _filePath);
            }
        }

        var blank = new AppData();
        // A blank start overwrites an unreadable file, so the corrupt contents are lost after the
        // error is logged.
        SaveInternal(blank);
        return blank;
    }

    private void Save()
    {
        lock (_writeLock)
        {
            SaveInternal(Current);
        }
    }

    private void SaveInternal(AppData data)
    {
        try
        {
            var json = JsonSerializer.Serialize(data, SerializerOptions);
            var tempPath = _filePath + ".tmp";
            // Writes to a temp file then moves it over the target, so a crash mid-write leaves the
            // previous file intact.
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save app data to {Path}", _filePath);
        }
    }
}
