using VulcanShared.Model;

namespace Dekutron.Services;

/// <summary>Turns the app's keyboard bindings into Electron menu accelerators ("Command+Shift+V").</summary>
public static class ElectronAcceleratorConverter
{
    /// <summary>The accelerator of the first binding that has a key, or null when none has.</summary>
    public static string? GetFirstAccelerator(List<KeyboardInputBinding> bindings)
    {
        var binding = bindings.FirstOrDefault(b => !string.IsNullOrEmpty(b.Key));
        if (binding == null)
        {
            return null;
        }
        var parts = new List<string>();
        if (binding.Meta) parts.Add(OperatingSystem.IsMacOS() ? "Command" : "Super");
        if (binding.Control) parts.Add("Control");
        if (binding.Alt) parts.Add(OperatingSystem.IsMacOS() ? "Option" : "Alt");
        if (binding.Shift) parts.Add("Shift");
        parts.Add(ToElectronKey(binding.Key));
        return string.Join("+", parts);
    }

    /// <summary>Maps a browser key name (KeyboardEvent.key) to Electron's key code.</summary>
    private static string ToElectronKey(string key) => key switch
    {
        "ArrowLeft" => "Left",
        "ArrowRight" => "Right",
        "ArrowUp" => "Up",
        "ArrowDown" => "Down",
        " " => "Space",
        "Escape" => "Esc",
        "+" => "Plus",
        _ when key.Length == 1 => key.ToUpperInvariant(),
        _ => key
    };
}
