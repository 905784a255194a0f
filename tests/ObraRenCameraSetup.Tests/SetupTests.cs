/*
 * Drives the built setup exe under Mono as a user does: xdotool answers its dialogs on the display that
 * xvfb-run gives, and xclip reads a message box's text, which Mono's message box copies on Ctrl+C.
 * Each test has its own HOME and working folder; XDG_DATA_HOME, Mono's LocalApplicationData, is a
 * folder that the picker's tree shows, so the picker selects it rather than the home folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Xunit;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own home folder, process list
/// and cleanup in Dispose.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// The setup exe copied beside the test assembly; AssertPackageInstalled also loads it to read
    /// the package embedded in it.
    /// </summary>
    private static readonly string BuiltSetup = Path.Combine(AppContext.BaseDirectory, "ObraRenCameraSetup.exe");
    private readonly string home = Directory.CreateTempSubdirectory("obraren-").FullName;
    /// <summary>
    /// Every process a test starts is added here so that StopAll can kill it, even when an
    /// assertion fails first.
    /// </summary>
    private readonly List<Process> started = new();

    private string Data => Path.Combine(home, "data");
    /// <summary>
    /// The picker selects Data, and setup installs into an ObraRenCamera folder inside it; this is
    /// also the path the tests expect setup to save.
    /// </summary>
    private string Install => Path.Combine(Data, "ObraRenCamera");

    [Fact]
    public void CancellingThePickerWritesNothing()
    {
        var setup = StartSetup(BuiltSetup);
        // Escape cancels the picker, after which setup must exit within 30 seconds with no
        // ObraRenCamera folder anywhere under home and no saved path.
        Key(Window("Browse For Folder"), "Escape");
        Assert.True(setup.WaitForExit(30000));
        Assert.Empty(Directory.GetDirectories(home, "ObraRenCamera", SearchOption.AllDirectories));
        Assert.Null(SavedInstallPath());
    }

    [Fact]
    public void AcceptingThePickerInstallsSavesAndStartsTheApp()
    {
        Assert.Contains("ObraRen Camera is installed and starting.", Accept(BuiltSetup));
        AssertPackageInstalled();
        Assert.Equal(Install, SavedInstallPath());
        // Passes only if the installed app's window appears; otherwise the timeout in Window exits
        // non-zero and Run fails the test.
        Window("ObraRen Camera");
    }

    [Fact]
    public void ASecondRunOpensAtTheSavedParentAndReplacesPackagedFilesOnly()
    {
        Accept(BuiltSetup);
        // Kills the app started by the first run, because a running copy makes setup stop without
        // updating.
        StopAll();
        var changed = Path.Combine(Install, "ObraRen.Camera.exe");
        File.WriteAllText(changed, "changed");
        // A changed, read-only packaged file must still be replaced with the packaged bytes, which
        // AssertPackageInstalled then checks.
        File.SetAttributes(changed, FileAttributes.ReadOnly);
        var unpackaged = Path.Combine(Install, "settings.txt");
        // A file the package does not contain must survive the update unchanged.
        File.WriteAllText(unpackaged, "kept");
        // The default root now exists, so only the saved path leads the picker back to Data.
        Directory.CreateDirectory(Path.Combine(Data, "Programs"));

        Assert.Contains("installed and starting", Accept(BuiltSetup));
        AssertPackageInstalled();
        Assert.Equal("kept", File.ReadAllText(unpackaged));
        // The second run must install into the saved folder, not into the default root.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Data, "Programs")));
    }

    [Fact]
    public void ARunningCopyStopsSetupBeforeAnythingIsExtracted()
    {
        var host = Path.Combine(Install, "ObraRen.Camera.exe");
        Directory.CreateDirectory(Install);
        // A copy of sleep, running under the app's exe name for 60 seconds, acts as a running
        // ObraRen Camera.
        File.Copy("/bin/sleep", host);
        started.Add(Process.Start(host, "60"));

        Assert.Contains("Close ObraRen Camera, then run setup again to update it.", Accept(BuiltSetup));
        // Only the running copy is left: nothing was extracted beside it.
        Assert.Equal(new[] { host }, Directory.GetFileSystemEntries(Install));
        Assert.Null(SavedInstallPath());
    }

    [Fact]
    public void AnEntryOutsideTheFolderEndsSetupWithNothingWrittenOutside()
    {
        var package = Path.Combine(home, "outside.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // Extracting this entry into the install folder would put outside.txt directly in
            // Data.
            archive.CreateEntry("../outside.txt");
        }
        var build = Path.Combine(home, "build");
        var project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/ObraRenCameraSetup.csproj"));
        // Builds a second setup with this package embedded through the AppPackage property; its
        // obj and output folders are under home, so the main build is left as it is and Dispose
        // removes them.
        Run("dotnet", $"build {project} --no-restore -p:AppPackage={package} -p:IntermediateOutputPath={build}/obj/ -o {build}");

        Assert.Contains("could not finish: The setup package contains an invalid file path.",
            Accept(Path.Combine(build, "ObraRenCameraSetup.exe")));
        // Data holds only the install folder, so nothing was written beside it.
        Assert.Equal(new[] { Install }, Directory.GetFileSystemEntries(Data));
        Assert.Null(SavedInstallPath());
    }

    public void Dispose()
    {
        // Processes are killed before the folder is deleted, because some of them run from inside
        // home.
        StopAll();
        Directory.Delete(home, true);
    }

    private Process StartSetup(string setupExe)
    {
        Directory.CreateDirectory(Data);
        // The working folder is created under home, so whatever setup writes there is also removed
        // in Dispose.
        var start = new ProcessStartInfo("mono", setupExe) { WorkingDirectory = Directory.CreateDirectory(Path.Combine(home, "work")).FullName };
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Data;
        var setup = Process.Start(start)!;
        started.Add(setup);
        return setup;
    }

    /// <summary>Accepts the picker's folder and returns the text of the message that setup ends with.</summary>
    private string Accept(string setupExe)
    {
        var setup = StartSetup(setupExe);
        // Return accepts the folder the picker has selected, which is Data.
        Key(Window("Browse For Folder"), "Return");
        var message = Window("ObraRen Camera setup");
        Key(message, "ctrl+c");
        // Gives the clipboard time to receive the text before xclip reads it.
        Thread.Sleep(1000);
        var text = Run("xclip", "-o -selection clipboard");
        // Dismissing the message lets setup exit.
        Key(message, "Return");
        Assert.True(setup.WaitForExit(30000));
        return text;
    }

    private void AssertPackageInstalled()
    {
        // Each entry's bytes must equal the file at the same relative path under Install.
        using var package = new ZipArchive(Assembly.LoadFile(BuiltSetup).GetManifestResourceStream("ObraRen-Camera-Windows-Distribution.zip")!);
        Assert.NotEmpty(package.Entries);
        foreach (var entry in package.Entries)
        {
            using var expected = new MemoryStream();
            entry.Open().CopyTo(expected);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(Install, entry.FullName)));
        }
    }

    private string? SavedInstallPath()
    {
        var values = Path.Combine(home, ".mono/registry/CurrentUser/software/obrarencamera/values.xml");
        // Mono keeps the CurrentUser registry as XML under HOME; no file means setup never saved a
        // path.
        return File.Exists(values) ? System.Xml.Linq.XElement.Load(values).Element("value")?.Value : null;
    }

    /// <summary>Kills, by id, the processes that the test started and those that run from its HOME, such as the installed app.</summary>
    private void StopAll()
    {
        // InvalidOperationException is ignored, so processes that have already exited or were
        // killed earlier in the loop are skipped.
        foreach (var process in started.Concat(Process.GetProcesses().Where(RunsFromHome)))
        {
            try
            {
                process.Kill();
                process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private bool RunsFromHome(Process process)
    {
        try
        {
            // A process whose command line contains the test's home, such as the installed app,
            // counts as started by this test.
            return File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(home);
        }
        catch (IOException)
        {
            // The process may exit between listing and reading, and then its cmdline file is gone.
            return false;
        }
    }

    private static string Window(string title)
    {
        // timeout limits xdotool's wait to 30 seconds; the anchored pattern matches the exact
        // title, and the first matching window id is used.
        var window = Run("timeout", $"30 xdotool search --sync --onlyvisible --name \"^{title}$\"").Split('\n')[0];
        // Waits a second before keys are sent, so the window is ready for them.
        Thread.Sleep(1000);
        return window;
    }

    private static void Key(string window, string key) => Run("xdotool", $"key --window {window} {key}");

    private static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Any failed command fails the test, with its output in the message.
        Assert.True(process.ExitCode == 0, $"{file} {arguments} exited with {process.ExitCode}: {output}");
        return output;
    }
}
