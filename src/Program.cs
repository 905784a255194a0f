/*
 * Installs the bundled app for the current user. Main reads a previously saved install path from
 * HKCU to seed a folder picker and appends a fixed subfolder to the user's choice. It stops if a
 * process is already running from that exact executable path. It then checks write access and
 * extracts the embedded zip resource entry by entry, rejecting any entry that resolves outside the
 * target folder. Finally it creates a Start menu shortcut, records the folder under HKCU and
 * launches the app, and any exception along the way ends in one error message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class ObraRenCameraSetup
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var fixedRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        string? destination = null;
        try
        {
            string? registeredInstall = null;
            try
            {
                // Registry read errors are ignored, so a missing or unreadable key just falls back
                // to the default root.
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\ObraRenCamera");
                registeredInstall = key?.GetValue("InstallPath") as string;
            }
            catch
            {
            }

            // The saved value is the subfolder itself, so the picker opens at its parent; a saved
            // C:\Apps\ObraRenCamera opens at C:\Apps, and accepting it retargets the same install.
            var initialDirectory = !string.IsNullOrWhiteSpace(registeredInstall)
                ? Path.GetDirectoryName(registeredInstall)
                : fixedRoot;
            // Falls back first to the Programs root under LocalApplicationData, then to
            // LocalApplicationData itself when that root does not exist either.
            if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            {
                initialDirectory = Directory.Exists(fixedRoot)
                    ? fixedRoot
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            using (var picker = new FolderBrowserDialog
            {
                Description = "Choose a folder for ObraRen Camera. Setup will create an ObraRenCamera subfolder inside it.",
                SelectedPath = initialDirectory,
                ShowNewFolderButton = true
            })
            {
                if (picker.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // The subfolder is always appended, so choosing C:\Apps installs into
                // C:\Apps\ObraRenCamera.
                destination = Path.Combine(picker.SelectedPath, "ObraRenCamera");
            }

            var hostExe = Path.Combine(destination, "ObraRen.Camera.exe");
            // Checked before any file is touched, so a running copy is never partly overwritten.
            if (IsCameraRunning(hostExe))
            {
                MessageBox.Show(
                    "Close ObraRen Camera, then run setup again to update it.",
                    "ObraRen Camera setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Directory.CreateDirectory(destination);
            // Creating and deleting a throwaway file surfaces a permission error before extraction
            // starts, not after some files are written.
            var accessProbe = Path.Combine(destination, ".obraren-write-check");
            using (File.Open(accessProbe, FileMode.Create, FileAccess.Write, FileShare.None))
            {
            }
            File.Delete(accessProbe);

            // The name must match the embedded resource exactly; a null stream becomes an
            // exception that the outer catch reports.
            using var packageStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ObraRen-Camera-Windows-Distribution.zip")
                ?? throw new InvalidDataException("The Windows app package is missing.");
            using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read);
            // The trailing separator makes the prefix test below match only paths inside the
            // folder: C:\Apps\ObraRenCamera\ does not prefix C:\Apps\ObraRenCameraX\a.dll.
            var rootPath = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                var relativePath = entry.FullName.Trim().Replace('/', Path.DirectorySeparatorChar);
                var outputPath = Path.GetFullPath(Path.Combine(destination, relativePath));
                // Entries with .. segments or rooted paths resolve outside rootPath and abort the
                // whole install; files already extracted stay in place.
                if (!outputPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The setup package contains an invalid file path.");
                }

                // Zip directory entries end in a slash and have an empty Name, and any one of
                // these forms marks the entry as a folder.
                var isDirectory = relativePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                                  entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                                  entry.FullName.EndsWith("\\", StringComparison.Ordinal) ||
                                  string.IsNullOrEmpty(entry.Name);
                if (isDirectory)
                {
                    Directory.CreateDirectory(outputPath);
                    continue;
                }

                var parent = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                // Clearing attributes such as read-only lets the open below replace a file from an
                // earlier install; if clearing fails, the open reports the error.
                if (File.Exists(outputPath))
                {
                    try
                    {
                        File.SetAttributes(outputPath, FileAttributes.Normal);
                    }
                    catch
                    {
                    }
                }

                using var input = entry.Open();
                // FileMode.Create truncates an existing file, so each packaged file is replaced
                // completely, while files not in the package are left alone.
                using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
                input.CopyTo(output);
            }

            // Shortcut errors are swallowed inside, so they never stop registration or launch.
            CreateStartMenuShortcut(hostExe, destination);

            try
            {
                // Saved only after extraction succeeds, so the next run's picker opens beside a
                // real install.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\ObraRenCamera");
                key?.SetValue("InstallPath", destination);
            }
            catch
            {
            }

            // Setup does not wait for the started app; it shows its message and exits.
            var start = new ProcessStartInfo(hostExe)
            {
                WorkingDirectory = destination,
                UseShellExecute = true
            };
            Process.Start(start);

            MessageBox.Show(
                "ObraRen Camera is installed and starting. You can open it later from the Start menu.",
                "ObraRen Camera setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            // Reached for any failure after the picker, including the invalid-path and
            // missing-package exceptions; cancelling the picker and the running-app case return
            // before this.
            MessageBox.Show(
                "ObraRen Camera setup could not finish: " + error.Message,
                "ObraRen Camera setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs dotnet --list-runtimes and returns true only if the output contains the text
    /// Microsoft.AspNetCore.App 8. and the process exits within 5000 ms; a missing dotnet host
    /// makes Process.Start throw, which yields false.
    /// </summary>
    private static bool HasAspNetCoreRuntime()
    {
        try
        {
            var start = new ProcessStartInfo("dotnet", "--list-runtimes")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(start);
            if (process is null)
            {
                return false;
            }
            // Output is read to the end before waiting, so the child cannot stall on a full
            // redirect buffer while this side waits.
            var output = process.StandardOutput.ReadToEnd();
            return process.WaitForExit(5000) &&
                   output.IndexOf("Microsoft.AspNetCore.App 8.", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches by full executable path, so a process with the same name running from another folder
    /// does not block installing here.
    /// </summary>
    private static bool IsCameraRunning(string hostExe)
    {
        try
        {
            var expectedPath = Path.GetFullPath(hostExe);
            foreach (var process in Process.GetProcessesByName("ObraRen.Camera"))
            {
                using (process)
                {
                    try
                    {
                        // MainModule can throw for processes the current user cannot inspect;
                        // those are skipped rather than treated as running.
                        if (string.Equals(Path.GetFullPath(process.MainModule!.FileName), expectedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private static void CreateStartMenuShortcut(string hostExe, string workingDirectory)
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ObraRen");
            Directory.CreateDirectory(root);
            var shortcutPath = Path.Combine(root, "ObraRen Camera.lnk");
            // Late-bound COM through a ProgID needs no interop reference; the dynamic calls below
            // are resolved at run time by Microsoft.CSharp.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return;
            }

            dynamic? shell = Activator.CreateInstance(shellType);
            try
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = hostExe;
                shortcut.WorkingDirectory = workingDirectory;
                shortcut.Description = "ObraRen Camera - Wireless DirectShow PC Webcam";
                // ",0" selects the first icon embedded in the executable.
                shortcut.IconLocation = hostExe + ",0";
                shortcut.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }
            finally
            {
                // Both COM objects are released explicitly rather than left for finalization; the
                // shell is released even if creating or saving the shortcut throws.
                if (shell is not null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }
            }
        }
        catch
        {
        }
    }
}
