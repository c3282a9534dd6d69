using System.Diagnostics;

namespace Tests;

/// <summary>
/// The uninstaller, ZaltemexUninstall.exe, with the stand-ins of stubs/. Its start-menu folder is
/// /Zaltemex under Mono, one for the whole machine, so these tests run one after the other.
/// </summary>
public class UninstallTests
{
    /// <summary>
    /// Relative to XDG_CONFIG_HOME, which Mono uses for ApplicationData.
    /// </summary>
    const string Pins = "config/Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar";
    const string StartMenu = "/Zaltemex";

    static Mono Uninstaller()
    {
        var mono = new Mono();
        string stubs = Path.Combine(Mono.Root, "stubs");
        // The stubs folder comes first on PATH, so programs with the same name there are found
        // before any others.
        mono.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        mono.Environment["LD_LIBRARY_PATH"] = stubs;
        mono.Environment["LD_PRELOAD"] = stubs + "/libkernel32.so";
        mono.Environment["HOME"] = mono.Folder("home");
        mono.Environment["XDG_CONFIG_HOME"] = mono.Folder("config");
        return mono;
    }

    static string[] Entries(string folder) =>
        Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public void UninstallEndsTheAppAndClearsItsFilesShortcutsAndKeys()
    {
        using var mono = Uninstaller();
        string install = mono.Folder("install");
        mono.Write("install/app.dll", "app");
        mono.Write("install/lib/adb.dll", "adb");
        mono.Write("install/ZaltemexUninstall.exe", "uninstaller");
        mono.Write("home/Desktop/Zaltemex.lnk", "");
        mono.Write($"{Pins}/Zaltemex.lnk", "");
        mono.Write($"{Pins}/Other.lnk", "");
        Directory.CreateDirectory(StartMenu);
        File.WriteAllText(StartMenu + "/Zaltemex.lnk", "");
        string[] keys =
        {
            Path.GetDirectoryName(mono.Key("software/wow6432node/zaltemex/setupinfo", "InstallPath", install))!,
            mono.Key("software/zaltemex", "Version", "1"),
            mono.Key("software/wow6432node/microsoft/windows/currentversion/uninstall/zaltemex", "DisplayName", "Zaltemex"),
            mono.Key("software/microsoft/windows/currentversion/uninstall/zaltemex", "DisplayName", "Zaltemex"),
        };
        // A sleeping process named Zaltemex.exe gives taskkill /IM Zaltemex.exe a process to
        // match; it must end within five seconds.
        File.Copy("/bin/sleep", mono.Path("Zaltemex.exe"));
        using var app = Process.Start(mono.Path("Zaltemex.exe"), "60");

        var (status, output) = mono.Run("uninstall", "ZaltemexUninstall.exe", install);

        Assert.Equal(0, status);
        Assert.True(app.WaitForExit(5000));
        Assert.Equal(new[] { "Other.lnk" }, Entries(mono.Path(Pins)));
        Assert.False(File.Exists(mono.Path("home/Desktop/Zaltemex.lnk")));
        Assert.False(Directory.Exists(StartMenu));
        // The install folder stays, holding only the running uninstaller and its batch file.
        Assert.Equal(new[] { "DeleteItself.bat", "ZaltemexUninstall.exe" }, Entries(install));
        string exe = install + @"\ZaltemexUninstall.exe";
        Assert.Equal($":del\r\n del \"{exe}\"\r\nif exist \"{exe}\" goto del\r\ndel %0\r\n",
            File.ReadAllText(install + "/DeleteItself.bat"));
        Assert.Contains($"WinExec \"{install}\\DeleteItself.bat\" 0", output);
        Assert.All(keys, key => Assert.False(Directory.Exists(key)));
    }

    [Fact]
    public void UninstallWithNothingRegisteredLeavesFoldersAlone()
    {
        using var mono = Uninstaller();
        string folder = mono.Folder("install");
        mono.Write("install/app.dll", "app");

        var (status, output) = mono.Run("uninstall", "ZaltemexUninstall.exe", folder);

        Assert.Equal(0, status);
        Assert.Equal(new[] { "app.dll" }, Entries(folder));
        Assert.DoesNotContain("WinExec", output);
    }
}
