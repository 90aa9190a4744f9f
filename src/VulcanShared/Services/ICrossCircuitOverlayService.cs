namespace VulcanShared.Services;

/// <summary>Tells the window toolbar's circuit that an overlay opened or closed in a content circuit.</summary>
public interface ICrossCircuitOverlayService
{
    event EventHandler<string>? OnToolbarOverlayClicked;
    void NotifyOverlayShowing(string overlayId, bool isDismissible);
    void NotifyOverlayHiding(string overlayId);
}
