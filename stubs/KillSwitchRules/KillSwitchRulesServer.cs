// Stand-in for the kill-switch rules server: serves the local rules file named by a setting at the rules address
// the app fetches, on this machine.

using LocalJsonServer;

namespace KillSwitchRules;

/// <summary>
/// Answers a GET of the rules address with the rules file as it is on disk (the JSON array the kill-switch client
/// reads), and 404 while there is no such file. One server per process; when the address is taken, the server
/// already there answers instead.
/// </summary>
public static class KillSwitchRulesServer
{
    private static bool _listening;
    private static string? _rulesFile;

    /// <summary>Starts serving <paramref name="rulesFile"/> at <paramref name="rulesUrl"/>; does nothing when either is unset.</summary>
    public static void Start(string? rulesUrl, string? rulesFile)
    {
        if (string.IsNullOrEmpty(rulesUrl) || string.IsNullOrEmpty(rulesFile))
        {
            return;
        }
        // The latest setting wins, so a later start in the same process serves its own file.
        _rulesFile = rulesFile;
        if (_listening)
        {
            return;
        }
        _listening = LocalJsonListener.Start(new Uri(rulesUrl), async _ => File.Exists(_rulesFile) ? await File.ReadAllBytesAsync(_rulesFile!) : null, Log);
        if (_listening)
        {
            Log($"serves {rulesFile} at {rulesUrl}");
        }
    }

    private static void Log(string message) => Console.WriteLine($"kill-switch rules stand-in: {message}");
}
