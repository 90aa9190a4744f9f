namespace Deku.Services;

/// <summary>Supplies the desktop widgets of a circuit; callers only resolve it.</summary>
public interface IDekuWidgetProvider
{
}

public class DekuWidgetProvider : IDekuWidgetProvider
{
}
