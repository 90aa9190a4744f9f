using Microsoft.AspNetCore.Components.Web;
using TheBrain.Sys.Logging;

namespace Deku.Services.Controls;

/// <summary>Catches an exception thrown while rendering its content, logs it and shows the error UI instead.</summary>
public class DekuErrorBoundary : ErrorBoundary
{
    private static readonly ILogger Logger = LogManager.GetLogger("DekuErrorBoundary");

    protected override Task OnErrorAsync(Exception exception)
    {
        Logger.Error(LogMessage.Create($"Unhandled exception in page content: {exception}"));
        return Task.CompletedTask;
    }
}
