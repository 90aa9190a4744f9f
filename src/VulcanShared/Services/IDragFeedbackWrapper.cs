namespace VulcanShared.Services;

/// <summary>Shows an image under the cursor while something is dragged out of a view.</summary>
public interface IDragFeedbackWrapper
{
    bool IsActive { get; }
    Task<(double x, double y)> GetCursorPositionAsync();
    Task<string> GetImagePathAsync(object draggedObjectInfo);
    Task StartDragFeedbackAsync(string imageSourcePath);
    void StopDragFeedback();
    Task StopDragFeedbackAsync();
}
