namespace VulcanShared.Services;

/// <summary>Per-circuit file download service; injected by the container.</summary>
public class FileDownloader
{
}
