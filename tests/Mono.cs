using System.Diagnostics;

namespace Tests;

/// <summary>Temporary folders, Mono's file registry, and a program started with mono.</summary>
public sealed class Mono : IDisposable
{
    // tests/bin/<configuration>/net10.0/
    static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/'));
    /// <summary>
    /// Four levels above tests/bin/&lt;configuration&gt;/net10.0 is the repository root.
    /// </summary>
    public static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.FullName;
    public static readonly string Configuration = Output.Parent!.Name;

    public readonly string Dir = Directory.CreateTempSubdirectory("keymap-tests").FullName;
    /// <summary>
    /// MONO_IOMAP=all makes Mono treat backslashes as separators and match paths without regard to
    /// case.
    /// </summary>
    public readonly Dictionary<string, string> Environment = new() { ["MONO_IOMAP"] = "all" };

    /// <summary>
    /// Keeps the program's registry inside this temp folder.
    /// </summary>
    public Mono() => Environment["MONO_REGISTRY_PATH"] = Path("registry");

    public string Path(string relative) => System.IO.Path.Combine(Dir, relative);

    public string Folder(string relative) => Directory.CreateDirectory(Path(relative)).FullName;

    public string Write(string relative, string text)
    {
        string file = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>Creates the HKLM key, given as a lower-cased path, with one string value.</summary>
    public string Key(string key, string name, string value)
    {
        string folder = Folder($"registry/LocalMachine/{key}");
        File.WriteAllText($"{folder}/values.xml",
            $"<values><value name=\"{name}\" type=\"string\">{value}</value></values>");
        return folder;
    }

    public (int Status, string Output) Run(string program, string exe, string workingDirectory)
    {
        var start = new ProcessStartInfo("mono", System.IO.Path.Combine(Root, program, "bin", Configuration, "net48", exe))
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (key, value) in Environment)
            start.Environment[key] = value;
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read here, so neither
        // pipe can fill and block the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
