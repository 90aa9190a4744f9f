using Deku.Services.Platform;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TheBrain.Core;
using TheBrain.Sys;
using TheBrain.Sys.Logging;

namespace Deku.Services;

/// <summary>App-wide start-up state and the desktop settings store.</summary>
public class DekuStateManager
{
    public DekuStateManager(CoreConfiguration coreConfiguration)
    {
        AppStateSettings = new DesktopSettings(coreConfiguration);
    }

    public DesktopSettings AppStateSettings { get; }

    /// <summary>True until the first content view starts the start-up checks (EULA, update).</summary>
    public bool ShouldPerformAppStartupChecks { get; set; } = true;

    public bool IsPerformingAppStartupChecks { get; set; }

    /// <summary>True once the start-up checks have finished.</summary>
    public bool IsAppFullyInitializedAndReady { get; private set; }

    public event EventHandler? AppInitializationCompleted;

    /// <summary>Set by the container: tells whether the BrainBox dialog is showing.</summary>
    public Func<bool>? IsBrainBoxDialogShowingFunc { get; set; }

    /// <summary>Marks the app ready and tells those waiting for it.</summary>
    public void SetAppFullyInitialized()
    {
        IsPerformingAppStartupChecks = false;
        IsAppFullyInitializedAndReady = true;
        AppInitializationCompleted?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Desktop settings kept in the meta settings database (<c>MetaDB/WelreLioMeta.db</c>, table MetaSettings, one JSON
/// value per name). Values are read on first use; a change is written in the background and by <see cref="FlushAsync"/>.
/// </summary>
public class DesktopSettings
{
    private const string PersistentApplicationStateKey = "application.state.deku";
    private const string LastUserIdKey = "deku.lastUserId";
    private const string PendingUpdateVersionKey = "deku.pendingUpdateVersion";
    private const string AcceptedEulaVersionKey = "deku.acceptedEulaVersion";

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DesktopSettings");
    private readonly string _databasePath;
    private readonly Dictionary<string, string?> _values = new();
    private readonly HashSet<string> _dirty = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public DesktopSettings(CoreConfiguration coreConfiguration)
    {
        _databasePath = Path.Combine(coreConfiguration.ApplicationDataDirectory, "MetaDB", "WelreLioMeta.db");
    }

    /// <summary>The saved windows and tabs; start-up reads this key directly, so it is Newtonsoft JSON.</summary>
    public List<PersistentWindowState>? PersistentApplicationState
    {
        get => Get<List<PersistentWindowState>>(PersistentApplicationStateKey);
        set => Set(PersistentApplicationStateKey, value);
    }

    public Guid? LastUserId
    {
        get => Get<Guid?>(LastUserIdKey);
        set => Set(LastUserIdKey, value);
    }

    /// <summary>A downloaded update waiting to be applied.</summary>
    public string? PendingUpdateVersion
    {
        get => Get<string>(PendingUpdateVersionKey);
        set => Set(PendingUpdateVersionKey, value);
    }

    /// <summary>The EULA version the user accepted, null when none.</summary>
    public string? AcceptedEulaVersion
    {
        get => Get<string>(AcceptedEulaVersionKey);
        set => Set(AcceptedEulaVersionKey, value);
    }

    /// <summary>Writes every changed value to the database.</summary>
    public async Task FlushAsync()
    {
        await _writeLock.WaitAsync();
        try
        {
            List<KeyValuePair<string, string?>> changes;
            lock (_values)
            {
                changes = _dirty.Select(name => new KeyValuePair<string, string?>(name, _values[name])).ToList();
                _dirty.Clear();
            }
            if (changes.Count == 0) return;

            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            foreach (var (name, value) in changes)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO MetaSettings (Name, Value) VALUES (@name, @value) " +
                                      "ON CONFLICT(Name) DO UPDATE SET Value = excluded.Value";
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@value", (object?)value ?? DBNull.Value);
                await command.ExecuteNonQueryAsync();
            }
            transaction.Commit();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private T? Get<T>(string name)
    {
        string? json;
        lock (_values)
        {
            if (!_values.TryGetValue(name, out json))
            {
                json = Read(name);
                _values[name] = json;
            }
        }
        if (string.IsNullOrEmpty(json)) return default;
        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException ex)
        {
            logger.Warn(LogMessage.Create($"Setting {name} could not be read: {ex.Message}"));
            return default;
        }
    }

    private void Set<T>(string name, T value)
    {
        lock (_values)
        {
            _values[name] = value == null ? null : JsonConvert.SerializeObject(value);
            _dirty.Add(name);
        }
        FlushAsync().EnableExceptionLogging("DesktopSettings.Flush");
    }

    private string? Read(string name)
    {
        if (!File.Exists(_databasePath)) return null;
        try
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM MetaSettings WHERE Name = @name";
            command.Parameters.AddWithValue("@name", name);
            return command.ExecuteScalar() as string;
        }
        catch (SqliteException ex)
        {
            logger.Warn(LogMessage.Create($"Setting {name} could not be read: {ex.Message}"));
            return null;
        }
    }

    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS MetaSettings (Name TEXT PRIMARY KEY, Value TEXT)";
        command.ExecuteNonQuery();
        return connection;
    }
}
