using TheBrain.Sys.Logging;

namespace Dekutron.Tests;

// Program's start sets the log folder too.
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
