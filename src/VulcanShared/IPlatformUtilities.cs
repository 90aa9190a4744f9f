using Microsoft.Maui.Storage;

namespace VulcanShared;

/// <summary>File pickers, camera and symbolic links of the platform the app runs on.</summary>
public interface IPlatformUtilities
{
    Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple);
    Task<Tuple<string, bool>> OpenPhotoPickerAsync();
    Task<Tuple<string, bool>> TakePhotoAsync();
    bool CreateSymbolicLink(string atPath, string destinationPath);
    string ResolveSymbolicLink(string path);
}
