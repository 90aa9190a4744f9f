using TheBrain.Sys.Logging;

namespace Dekutron.Tests;

// Program sets the log directory of the same static LogManager, so this runs apart from the app tests.
[Collection(nameof(DekutronApp))]
public class LoggingTests
{
    [Fact]
    public void LineAfterSetLogOutputDirectoryLandsInOutputLog()
    {
        var directory = Path.Combine(Path.GetTempPath(), "dekutron-logs-" + Guid.NewGuid());
        LogManager.SetLogOutputDirectory(directory);

        LogManager.GetLogger("Tests").Error(LogMessage.Create("disk {0} is full", "C"), 51);

        var text = File.ReadAllText(Path.Combine(directory, "Output.log"));
        Assert.Contains("ERROR Tests [51] disk C is full", text);
    }
}
