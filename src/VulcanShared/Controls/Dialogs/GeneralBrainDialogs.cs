namespace VulcanShared.Controls.Dialogs;

/// <summary>The dialogs a brain page or the brains list offers for whole brains, such as importing brain files.</summary>
public class GeneralBrainDialogs
{
    /// <summary>Imports brain archive files (.brz) the user opened with the app.</summary>
    public Task BrzFileUploadedAsync(string[] filePaths) => throw new NotImplementedException("brains");
}
