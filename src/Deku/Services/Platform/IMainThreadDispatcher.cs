namespace Deku.Services.Platform;

/// <summary>Marks the service that runs work on the UI thread of the platform; callers only test for it.</summary>
public interface IMainThreadDispatcher
{
}
