namespace Deku.Services.Platform;

/// <summary>A native window of the platform; the app only passes it around.</summary>
public interface IPlatformWindow
{
}

/// <summary>The page that fills a platform window.</summary>
public interface IMainPage
{
    IPlatformWindow? Window { get; }
}
