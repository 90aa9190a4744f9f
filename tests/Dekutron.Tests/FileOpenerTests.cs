/*
 * Drives the desktop file services that the app registers: IFileOpener, IPlatformUtilities and
 * INativeCoreUtilities, all resolved from the shared app. Calls that reach Electron are observed
 * through what ElectronStandIn records. Requests to show a folder are observed by placing a
 * logging xdg-open script first on PATH. The picker tests first wait until ElectronWindowManager
 * has a valid browser window.
 */
using Dekutron.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using TheBrain.Core;
using VulcanShared;
using VulcanShared.Services;

namespace Dekutron.Tests;

/// <summary>Files through the desktop: opening, revealing, picking, links and the disk, as Program registers them.</summary>
[Collection(nameof(DekutronApp))]
public class FileOpenerTests(SharedDekutronApp app)
{
    [Fact]
    public async Task AFileOpensWithItsApplicationAndAMissingOneIsRefused()
    {
        // IFileOpener is resolved inside a scope that is disposed when the test ends.
        using var scope = app.Services.CreateScope();
        var opener = scope.ServiceProvider.GetRequiredService<IFileOpener>();
        var file = NewFile("report.txt");
        var missing = Path.Combine(app.Home, "gone.txt");

        Assert.Equal(FileOpenResult.Success, await opener.OpenFileAsync(file));
        // A path that does not exist gives InvalidPath, and the assertions below expect it never
        // to be handed on to be opened.
        Assert.Equal(FileOpenResult.InvalidPath, await opener.OpenFileAsync(missing));

        Assert.Contains(file, ElectronStandIn.Opened);
        Assert.DoesNotContain(missing, ElectronStandIn.Opened);
    }

    [Fact]
    public async Task ShowingInTheFolderAndPropertiesOpenTheFileManagerOnTheFolder()
    {
        using var scope = app.Services.CreateScope();
        var opener = scope.ServiceProvider.GetRequiredService<IFileOpener>();
        var file = NewFile("shown.txt");
        var folder = Directory.CreateTempSubdirectory("dekutron-props-").FullName;
        var shown = await WithFileManagerAsync(async () =>
        {
            // The missing file is refused without launching anything. The existing file and the
            // properties request each launch one xdg-open, which is why two logged lines are
            // expected.
            Assert.Equal(FileOpenResult.InvalidPath, await opener.ShowFileInFolderAsync(Path.Combine(app.Home, "gone.txt")));
            Assert.Equal(FileOpenResult.Success, await opener.ShowFileInFolderAsync(file));
            await opener.ShowFilePropertiesAsync(folder);
        }, expected: 2);

        // The file manager processes run side by side, so the order they note their folders in is open.
        Assert.Equal(new[] { Path.GetDirectoryName(file)!, folder }.Order(), shown.Order());
    }

    [Fact]
    public async Task PickingAFolderAnswersTheChosenFolderOrNothingWhenCancelled()
    {
        // Waits for a browser window to exist before showing the picker.
        await StartTests.WaitUntil(() => ElectronWindowManager.ValidBrowserWindows.Any());
        using var scope = app.Services.CreateScope();
        var opener = scope.ServiceProvider.GetRequiredService<IFileOpener>();
        var folder = Directory.CreateTempSubdirectory("dekutron-pick-").FullName;

        // The stand-in's user accepts the proposed folder, and cancels when it does not exist.
        Assert.Equal(folder, await opener.PickFolderAsync(folder));
        // Cancelling yields the empty string, not null.
        Assert.Equal("", await opener.PickFolderAsync(Path.Combine(folder, "gone")));
    }

    [Fact]
    public async Task ACancelledFilePickerGivesNoPaths()
    {
        await StartTests.WaitUntil(() => ElectronWindowManager.ValidBrowserWindows.Any());
        var utilities = app.Services.GetRequiredService<IPlatformUtilities>();

        // With default PickOptions the picker is cancelled. The result is expected to be an empty
        // collection rather than null.
        Assert.Empty(await utilities.HandleOpenFileFolderPickerAsync(new PickOptions(), isFolderUpload: false, allowMultiple: true));
    }

    [Fact]
    public void ASymbolicLinkResolvesToItsTargetAndAPlainFileToItself()
    {
        var utilities = app.Services.GetRequiredService<IPlatformUtilities>();
        var target = NewFile("target.txt");
        var link = Path.Combine(Path.GetDirectoryName(target)!, "link.txt");

        // The first call creates the link. The second finds link.txt already there and reports
        // false.
        Assert.True(utilities.CreateSymbolicLink(link, target));
        Assert.False(utilities.CreateSymbolicLink(link, target));

        Assert.Equal(target, utilities.ResolveSymbolicLink(link));
        // A path that is not a link resolves to itself.
        Assert.Equal(target, utilities.ResolveSymbolicLink(target));
    }

    [Fact]
    public void TheDiskReportsFreeSpaceSizesAndRecyclesFolders()
    {
        var utilities = app.Services.GetRequiredService<INativeCoreUtilities>();
        var folder = Directory.CreateTempSubdirectory("dekutron-recycle-").FullName;
        File.WriteAllText(Path.Combine(folder, "inside.txt"), "x");

        // The free space of an empty path is 0. Sizes use decimal units: 1,500,000 bytes is 1.5
        // MB, formatted with the current culture just as the expected string is, while 999 stays
        // in bytes. Recycling removes the folder and reports true, and recycling a folder that is
        // already gone gives false.
        Assert.True(utilities.GetFreeSpace(app.Home) > 0);
        Assert.Equal(0, utilities.GetFreeSpace(""));
        Assert.Equal($"{1.5:0.#} MB", utilities.GetByteSizeString(1_500_000));
        Assert.Equal("999 bytes", utilities.GetByteSizeString(999));
        Assert.True(utilities.RecycleDirectory(folder));
        Assert.False(Directory.Exists(folder));
        Assert.False(utilities.RecycleDirectory(folder));
    }

    private string NewFile(string name)
    {
        // Each file gets its own temporary folder, so equal names never collide between tests.
        var path = Path.Combine(Directory.CreateTempSubdirectory("dekutron-files-").FullName, name);
        File.WriteAllText(path, "notes");
        return path;
    }

    /// <summary>Runs the action with a file manager (xdg-open) on the PATH that notes each folder it is asked to show.</summary>
    private static async Task<string[]> WithFileManagerAsync(Func<Task> action, int expected)
    {
        var bin = Directory.CreateTempSubdirectory("dekutron-bin-").FullName;
        var log = Path.Combine(bin, "shown.log");
        var script = Path.Combine(bin, "xdg-open");
        // The script appends its first argument, which is the folder it was asked to show, as one
        // line in shown.log.
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The bin folder is prepended so the script is found before any other xdg-open. PATH is
        // process-wide, so it is restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        string[] Lines() => File.Exists(log) ? File.ReadAllLines(log) : [];
        // The launched processes may still be writing after the action returns, so the log is
        // polled until the expected number of lines is present.
        await StartTests.WaitUntil(() => Lines().Length >= expected);
        return Lines();
    }
}
