/*
 * Declares one asynchronous operation: opening a URL, with an optional same-target flag.
 */
namespace VulcanShared.Services;

public interface IUrlOpener
{
    Task OpenUrlAsync(string url, bool useSameTarget = false);
}
