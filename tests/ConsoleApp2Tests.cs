using System.Text.Json.Nodes;

namespace Tests;

/// <summary>The key-map config sync, ConsoleApp2.exe.</summary>
public class ConsoleApp2Tests
{
    /// <summary>
    /// Display name that marks custom profiles.
    /// </summary>
    const string Custom = "自定义配置";

    static Mono Sync()
    {
        var mono = new Mono();
        // Under Mono this folder backs LocalApplicationData, so the synced files land in the temp
        // folder.
        mono.Environment["XDG_DATA_HOME"] = mono.Folder("data");
        return mono;
    }

    static string Others(Mono mono) => mono.Path("data/Mirroid/keyMapConfigs/others");

    static JsonObject Index(Mono mono) => JsonNode.Parse(File.ReadAllText(Others(mono) + "/records"))!.AsObject();

    static void Record(JsonObject index, string key, string name, string time, string type)
    {
        Assert.Equal(name, (string?)index[key]!["name"]);
        Assert.Equal(time, (string?)index[key]!["time"]);
        Assert.Equal(type, (string?)index[key]!["type"]);
    }

    [Fact]
    public void FirstSyncCopiesListedFilesAndTheFirstCustomConfig()
    {
        using var mono = Sync();
        string install = mono.Folder("install");
        // The verbatim string holds two backslashes, so this tests the collapse step: Dir\\install
        // becomes Dir\install.
        mono.Key("software/wow6432node/mirroid/setupinfo", "InstallPath", mono.Dir + @"\\install");
        mono.Write("install/config/records", $$$"""
            {"plain": {"name": "Plain", "time": "5", "type": "2"},
             "absent": {"name": "Absent", "time": "5", "type": "2"},
             "custom1": {"name": "{{{Custom}}}", "time": "5", "type": "2"},
             "custom2": {"name": "{{{Custom}}}", "time": "5", "type": "2"}}
            """);
        foreach (string key in new[] { "plain", "custom1", "custom2" })
            mono.Write($"install/config/{key}.json", key);

        var (status, _) = mono.Run("ConsoleApp2", "ConsoleApp2.exe", install);

        Assert.Equal(0, status);
        // "absent" has no file in the install folder, and "custom2" is skipped because only the
        // first custom profile is added.
        Assert.Equal(new[] { "custom1.json", "plain.json", "records" },
            Directory.GetFiles(Others(mono)).Select(Path.GetFileName).Order());
        Assert.Equal("plain", File.ReadAllText(Others(mono) + "/plain.json"));
        Assert.Equal("custom1", File.ReadAllText(Others(mono) + "/custom1.json"));
        var index = Index(mono);
        Assert.Equal(new[] { "custom1", "plain" }, index.Select(item => item.Key).Order());
        Record(index, "plain", "Plain", "0", "1");
        Record(index, "custom1", Custom, "0", "1");
    }

    [Fact]
    public void LaterSyncCopiesAgainWhatWasDeletedAndOverwritesNothing()
    {
        using var mono = Sync();
        string install = mono.Folder("install");
        mono.Key("software/mirroid/setupinfo", "InstallPath", install);
        mono.Write("install/config/records", $$$"""
            {"gone": {"name": "Gone", "time": "5", "type": "2"},
             "kept": {"name": "Kept", "time": "5", "type": "2"},
             "unindexed": {"name": "Unindexed", "time": "5", "type": "2"},
             "custom": {"name": "{{{Custom}}}", "time": "5", "type": "2"}}
            """);
        foreach (string key in new[] { "gone", "kept", "unindexed", "custom" })
            mono.Write($"install/config/{key}.json", $"{key} from install");
        mono.Write("data/Mirroid/keyMapConfigs/others/records", """
            {"gone": {"name": "Gone", "time": "7", "type": "2"},
             "kept": {"name": "Kept", "time": "7", "type": "2"}}
            """);
        // Copies already in the target folder: one indexed, two not (as after the index was lost).
        foreach (string key in new[] { "kept", "unindexed", "custom" })
            mono.Write($"data/Mirroid/keyMapConfigs/others/{key}.json", "edited by the user");

        var (status, _) = mono.Run("ConsoleApp2", "ConsoleApp2.exe", install);

        Assert.Equal(0, status);
        Assert.Equal("gone from install", File.ReadAllText(Others(mono) + "/gone.json"));
        foreach (string key in new[] { "kept", "unindexed", "custom" })
            Assert.Equal("edited by the user", File.ReadAllText(Others(mono) + $"/{key}.json"));
        var index = Index(mono);
        Record(index, "gone", "Gone", "0", "1");
        // An indexed record whose file still exists keeps its own time and type.
        Record(index, "kept", "Kept", "7", "2");
        Record(index, "unindexed", "Unindexed", "0", "1");
        Record(index, "custom", Custom, "0", "1");
    }

    [Theory]
    [InlineData("no install path")]
    [InlineData("no config folder")]
    [InlineData("no records file")]
    [InlineData("empty records file")]
    public void MissingInstallConfigOrRecordsEndsWithMinusOne(string missing)
    {
        using var mono = Sync();
        string install = mono.Folder("install");
        if (missing != "no install path")
            mono.Key("software/mirroid/setupinfo", "InstallPath", install);
        if (missing == "no records file")
            mono.Folder("install/config");
        if (missing == "empty records file")
            mono.Write("install/config/records", "");

        var (status, _) = mono.Run("ConsoleApp2", "ConsoleApp2.exe", install);

        // Main returns -1; a process exit status keeps only the low eight bits, so -1 reads as
        // 255.
        Assert.Equal(255, status);
        // The early return happens before the target folder is created.
        Assert.False(Directory.Exists(Others(mono)));
    }
}
