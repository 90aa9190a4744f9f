/*
 * Seeds a MetaSettings table in MetaDB/WelreLioMeta.db under a temporary app data folder.
 * ElectronProxyService then writes .electron/proxy-config.json from it, and the JSON is read back.
 * The cases expect JSON-quoted values to come out unquoted, bare values to be kept as they are,
 * and the flags to be read regardless of letter case. A folder with no database should still
 * produce a file that describes a disabled proxy with an empty address.
 */
using System.Text.Json;
using Dekutron.Services;
using Microsoft.Data.Sqlite;

namespace Dekutron.Tests;

public class ElectronProxyServiceTests
{
    private static JsonElement WriteAndRead(string appData)
    {
        var electronDirectory = Path.Combine(appData, ".electron");
        ElectronProxyService.WriteProxyConfigFileFromDatabase(appData, electronDirectory);
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(electronDirectory, "proxy-config.json"))).RootElement;
    }

    [Fact]
    public void EnabledProxyIsWrittenFromMetaSettings()
    {
        var appData = Directory.CreateTempSubdirectory("dekutron-proxy-").FullName;
        Directory.CreateDirectory(Path.Combine(appData, "MetaDB"));
        // Pooling=False means disposing the connection releases the database file, so the service
        // opens it afterwards with no pooled handle still holding it.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(appData, "MetaDB", "WelreLioMeta.db")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Values are stored in mixed forms, some JSON-quoted, some bare and one flag in
            // capitals, to cover each way the service must read them.
            command.CommandText = """
                CREATE TABLE MetaSettings(Name TEXT PRIMARY KEY, Value TEXT);
                INSERT INTO MetaSettings VALUES
                  ('preferences.useproxy', 'true'), ('preferences.proxyaddress', '"proxy.local"'),
                  ('preferences.proxyport', '"8080"'), ('preferences.proxyauthenticationrequired', 'TRUE'),
                  ('preferences.proxyusername', '"ann"'), ('preferences.proxypassword', 'plain');
                """;
            command.ExecuteNonQuery();
        }

        var config = WriteAndRead(appData);

        Assert.True(config.GetProperty("useProxy").GetBoolean());
        Assert.Equal("proxy.local", config.GetProperty("address").GetString());
        Assert.Equal("8080", config.GetProperty("port").GetString());
        Assert.True(config.GetProperty("requiresAuthentication").GetBoolean());
        Assert.Equal("ann", config.GetProperty("username").GetString());
        Assert.Equal("plain", config.GetProperty("password").GetString());
    }

    [Fact]
    public void MissingDatabaseWritesDisabledProxy()
    {
        // A fresh temporary folder has no MetaDB directory, so this case exercises the fallback
        // when the database is absent.
        var config = WriteAndRead(Directory.CreateTempSubdirectory("dekutron-proxy-").FullName);

        Assert.False(config.GetProperty("useProxy").GetBoolean());
        Assert.Equal("", config.GetProperty("address").GetString());
    }
}
