namespace Venus.Services;

/// <summary>Follows the mouse cursor for the UI; the shell registers its host-side tracker under this contract.</summary>
public interface ICursorTracker
{
}
