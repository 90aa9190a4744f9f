using Microsoft.Data.Sqlite;
using TheBrain.Core;

namespace TheBrain.Client.Data;

/// <summary>Direct access to the meta settings database (&lt;AppData&gt;/MetaDB/WelreLioMeta.db, table MetaSettings).</summary>
public static class SqliteClientDataConnectionManager
{
    /// <summary>Returns the raw JSON value stored under <paramref name="key"/>, or null when the database or the key is absent.</summary>
    public static string? ReadMetaSettingDirect(CoreConfiguration config, string key)
    {
        var path = Path.Combine(config.ApplicationDataDirectory, "MetaDB", "WelreLioMeta.db");
        if (!File.Exists(path))
            return null;

        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM MetaSettings WHERE Name = $name";
        command.Parameters.AddWithValue("$name", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>Stores the raw JSON <paramref name="value"/> under <paramref name="key"/>, creating the database and table when absent.</summary>
    public static void WriteMetaSettingDirect(CoreConfiguration config, string key, string value)
    {
        var path = Path.Combine(config.ApplicationDataDirectory, "MetaDB", "WelreLioMeta.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS MetaSettings (Name TEXT PRIMARY KEY, Value TEXT);" +
                              "INSERT INTO MetaSettings (Name, Value) VALUES ($name, $value) " +
                              "ON CONFLICT(Name) DO UPDATE SET Value = excluded.Value";
        command.Parameters.AddWithValue("$name", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }
}
