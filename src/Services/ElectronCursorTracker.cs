using Venus.Services;

namespace Dekutron.Services;

/// <summary>
/// The platform's cursor tracker. The contract has no members yet; the cursor position is read
/// from the host's "cursor-getPosition" hook (ElectronDragFeedbackService).
/// </summary>
public class ElectronCursorTracker : ICursorTracker
{
}
