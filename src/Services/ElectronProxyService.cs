using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using TheBrain.Sys.Logging;

namespace Dekutron.Services
{
    /// <summary>
    /// Reads proxy settings from the SQLite database and writes them to a file
    /// that the Electron main process can read at startup.
    /// </summary>
    public static class ElectronProxyService
    {
        private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Services.ElectronProxyService");

        private const string PROXY_CONFIG_FILENAME = "proxy-config.json";
        private const string META_DB_FOLDER = "MetaDB";
        private const string META_DB_FILE = "WelreLioMeta.db";

        /// <summary>
        /// Reads proxy settings from the databases and writes a proxy config JSON file
        /// to the .electron directory. Must be called before Electron initializes.
        /// </summary>
        public static void WriteProxyConfigFileFromDatabase(string applicationDataDirectory, string electronDirectory)
        {
            try
            {
                // The database lives at applicationDataDirectory/MetaDB/WelreLioMeta.db.
                var metaDatabasePath = Path.Combine(applicationDataDirectory, META_DB_FOLDER, META_DB_FILE);

                if (!File.Exists(metaDatabasePath))
                {
                    // A missing database still produces a file that says the proxy is disabled, so
                    // the shell always finds a config file.
                    logger.Debug(LogMessage.Create($"Settings database not found at {metaDatabasePath}, writing disabled proxy config"));
                    WriteProxyConfigJson(electronDirectory, false, null, null, false, null, null);
                    return;
                }

                var useProxy = false;
                string? proxyAddress = null;
                string? proxyPort = null;
                var proxyRequiresAuth = false;
                string? proxyUsername = null;
                string? proxyPassword = null;

                // Opened read-only and without pooling so the file handle is released when the
                // block ends and the database is never changed.
                using (var connection = new SqliteConnection($"Data Source={metaDatabasePath};Mode=ReadOnly;Pooling=False"))
                {
                    connection.Open();

                    useProxy = ReadBoolSetting(connection, "preferences.useproxy");

                    // When the proxy is off, the other settings are never read and are written out
                    // as empty strings.
                    if (useProxy)
                    {
                        proxyAddress = ReadStringSetting(connection, "preferences.proxyaddress");
                        proxyPort = ReadStringSetting(connection, "preferences.proxyport");
                        proxyRequiresAuth = ReadBoolSetting(connection, "preferences.proxyauthenticationrequired");
                        proxyUsername = ReadStringSetting(connection, "preferences.proxyusername");
                        proxyPassword = ReadStringSetting(connection, "preferences.proxypassword");
                    }
                }

                // The JSON file is written only after the connection has been closed.
                WriteProxyConfigJson(electronDirectory, useProxy, proxyAddress, proxyPort, proxyRequiresAuth, proxyUsername, proxyPassword);

                if (useProxy)
                {
                    logger.Info(LogMessage.Create($"Wrote Electron proxy config: {proxyAddress}:{proxyPort} (auth: {proxyRequiresAuth})"));
                }
                else
                {
                    logger.Debug(LogMessage.Create("Wrote Electron proxy config: disabled"));
                }
            }
            catch (Exception ex)
            {
                // On any error a disabled config replaces whatever was being written, so the shell
                // falls back to a direct connection.
                logger.Error(LogMessage.Create($"Failed to write Electron proxy config file: {ex.Message}"));
                // Write disabled config as fallback
                try
                {
                    WriteProxyConfigJson(electronDirectory, false, null, null, false, null, null);
                }
                catch
                {
                    // Silently fail - Electron can still work without proxy config
                }
            }
        }

        /// <summary>
        /// Reads a boolean setting from the MetaSettings table by name.
        /// </summary>
        private static bool ReadBoolSetting(SqliteConnection connection, string name)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM MetaSettings WHERE Name = @name";
            command.Parameters.AddWithValue("@name", name);

            var value = command.ExecuteScalar();
            // A missing row or a NULL value counts as false.
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            // Values are serialized as JSON (e.g. "true", "false")
            var jsonValue = value.ToString();
            if (string.IsNullOrEmpty(jsonValue))
            {
                return false;
            }

            // Any text other than true, compared without case, counts as false, including a quoted
            // JSON string.
            return jsonValue.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a string setting from the MetaSettings table by name.
        /// </summary>
        private static string? ReadStringSetting(SqliteConnection connection, string name)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM MetaSettings WHERE Name = @name";
            command.Parameters.AddWithValue("@name", name);

            var value = command.ExecuteScalar();
            // A missing row, a NULL value or an empty value gives null, which the writer turns
            // into an empty string.
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            // String settings are serialized as JSON strings with quotes
            var jsonValue = value.ToString();
            if (string.IsNullOrEmpty(jsonValue))
            {
                return null;
            }

            // Try to deserialize JSON string (removes quotes)
            try
            {
                // A JSON string such as "8080" with its quotes becomes 8080; JSON null becomes
                // null.
                return JsonSerializer.Deserialize<string>(jsonValue);
            }
            catch
            {
                // If not valid JSON, return raw value
                return jsonValue;
            }
        }

        /// <summary>
        /// Writes the proxy config JSON file.
        /// </summary>
        private static void WriteProxyConfigJson(string electronDirectory, bool useProxy, string? address, string? port, bool requiresAuth, string? username, string? password)
        {
            // Null values become empty strings so that every key in the file always holds a
            // string; the password is written as plain text.
            var config = new
            {
                useProxy,
                address = address ?? string.Empty,
                port = port ?? string.Empty,
                requiresAuthentication = requiresAuth,
                username = username ?? string.Empty,
                password = password ?? string.Empty,
            };

            var json = JsonSerializer.Serialize(config);
            var filePath = Path.Combine(electronDirectory, PROXY_CONFIG_FILENAME);

            // Creates the directory if needed, and the file is overwritten on each call.
            Directory.CreateDirectory(electronDirectory);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Gets the .electron directory for the current application.
        /// </summary>
        public static string GetElectronDirectory()
        {
            // This location is next to the application binaries, not in the user data directory.
            return Path.Combine(AppContext.BaseDirectory, ".electron");
        }
    }
}
