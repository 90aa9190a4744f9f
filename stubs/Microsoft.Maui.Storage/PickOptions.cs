// Stand-in for the MAUI type Microsoft.Maui.Storage.PickOptions (no MAUI package here); the shell
// only passes it through to its file picker, so it carries no members.
namespace Microsoft.Maui.Storage;

/// <summary>Options of a file pick.</summary>
public class PickOptions
{
}
