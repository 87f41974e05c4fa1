/*
 * Runs the built SmashTV.exe under mono as a separate process and checks its exit code, its
 * standard output and error, and the files it leaves behind. Each test gets its own temporary
 * folder: the per-user install root is passed in STV_INSTALL_ROOT, and the console mode and data
 * folder are passed in RECOMPLAUNCHER and RECOMPLAUNCHER_DATA. Tests build ROM ZIPs with Rom and
 * read the generation recorded in player.json. Record edits the hashes in player.json to force a
 * rebuild or a failure path. A player line in the output confirms which ROM was played, its member
 * count and the arguments passed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the built SmashTV.exe under mono, as a user does, with its own temporary folders and ROM
// ZIPs. None may reach a message box or the file dialog: they wait for a person.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Computed once when the class is first used and shared by every test.
    /// </summary>
    static readonly string BuiltFolder = FindBuiltFolder();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("smashtv-tests-").FullName;
    string UserRoot => Path.Combine(temp, "root");
    string Data => Path.Combine(temp, "data");
    /// <summary>
    /// Per-user state lives under the install root; DataState is the same layout under an explicit
    /// data folder.
    /// </summary>
    string UserState => Path.Combine(UserRoot, "SmashTV", "native-player");
    string DataState => Path.Combine(Data, "native-player");

    public void Dispose() => Directory.Delete(temp, true);

    // src/bin/<configuration>/net48, beside this test's own bin/<configuration>/net10.0.
    static string FindBuiltFolder()
    {
        // Trimming the trailing separator makes Name the last folder, such as net10.0, rather than
        // an empty string.
        DirectoryInfo framework = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string configuration = framework.Parent!.Name;
        // Five parents up from net10.0 go through Release, bin, SmashTV.Tests and tests to reach
        // the repository root.
        string root = framework.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(root, "src", "bin", configuration, "net48");
    }

    sealed record Result(int Code, string Output, string Error);

    /// <summary>
    /// The console flag selects the scripted mode through RECOMPLAUNCHER=1, and exe lets a copied
    /// executable be run instead of the built one.
    /// </summary>
    Result Run(string[] args, bool console = true, string? exe = null, string? dataVariable = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(exe ?? Path.Combine(BuiltFolder, "SmashTV.exe"));
        foreach (string argument in args)
            start.ArgumentList.Add(argument);
        start.Environment["STV_INSTALL_ROOT"] = UserRoot;
        // Both variables are removed first so that values inherited from the test runner cannot
        // change the mode or the data folder.
        start.Environment.Remove("RECOMPLAUNCHER");
        start.Environment.Remove("RECOMPLAUNCHER_DATA");
        if (console)
            start.Environment["RECOMPLAUNCHER"] = "1";
        if (dataVariable != null)
            start.Environment["RECOMPLAUNCHER_DATA"] = dataVariable;
        using Process process = Process.Start(start)!;
        // Both pipes are read while the process runs, so a full output buffer cannot block the
        // launcher before it exits.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        // After 60 seconds the whole process tree is killed and the test fails.
        if (!process.WaitForExit(60000))
        {
            process.Kill(true);
            Assert.Fail("The launcher did not exit: a window is waiting for a person.");
        }
        // The interactive launcher does not wait for the player, which keeps the output open until it ends.
        return new Result(process.ExitCode, output.Result, error.Result);
    }

    // The stand-in player's line: its ROM, the ROM's member count, STV_HOST_DATA and its arguments.
    static void AssertPlayed(Result result, string rom, int members, string data, params string[] args)
    {
        // Multiline lets ^ and $ match the player line anywhere in the output, and the last group
        // is a JSON array that is compared element by element.
        Match line = Regex.Match(result.Output, "^player: rom=(.*) members=(\\d+) data=(.*) args=(\\[.*\\])$", RegexOptions.Multiline);
        Assert.True(line.Success, "The player did not start:\n" + result.Output + result.Error);
        Assert.Equal(rom, line.Groups[1].Value);
        Assert.Equal(members.ToString(), line.Groups[2].Value);
        Assert.Equal(data, line.Groups[3].Value);
        Assert.Equal(args, JsonSerializer.Deserialize<string[]>(line.Groups[4].Value));
    }

    /// <summary>
    /// Each member holds the text "data of " plus its name, so the member count is the number of
    /// names passed.
    /// </summary>
    string Rom(string name, params string[] members)
    {
        string path = Path.Combine(temp, name);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string member in members)
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(member).Open()))
                    writer.Write("data of " + member);
        return path;
    }

    static string Generation(string state) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(state, "player.json"))).RootElement.GetProperty("generation").GetString()!;

    static string KeptRom(string state) => Path.Combine(state, Generation(state), "selected-l8.zip");

    // Changes one hash in player.json; "kit" set to another value is a player built by an older kit.
    static void Record(string state, string key, string value)
    {
        string file = Path.Combine(state, "player.json");
        // Only a value written as "key": "hex" with one space is replaced; if nothing matches, the
        // file is left unchanged without an error.
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "\"" + key + "\": \"[0-9a-f]+\"", "\"" + key + "\": \"" + value + "\""));
    }

    [Fact]
    public void ConsolePrepareThenPlayPassesArgumentsAndKeptRom()
    {
        Result prepared = Run(new[] { "--prepare", "--data", Data, "--rom", Rom("rom.zip", "a.bin", "b.bin") });
        Assert.Equal(0, prepared.Code);
        Assert.Contains("progress 1.0", prepared.Output);
        Assert.Contains("progress", File.ReadAllText(Path.Combine(Data, "logs", "setup.log")));

        // The ROM options are not forwarded to the player, whether given as --rom x.zip or as
        // --game=y.zip, while "two words" arrives as one argument.
        Result played = Run(new[] { "--play", "--data=" + Data, "--fullscreen", "two words", "--rom", "x.zip", "--game=y.zip" });
        Assert.Equal(0, played.Code);
        AssertPlayed(played, KeptRom(DataState), 2, Data, "--data=" + Data, "--fullscreen", "two words");
    }

    [Fact]
    public void ConsoleErrorPathsReturnTheirExitCodes()
    {
        // No data folder gives 64, and so does asking for prepare and play together.
        Assert.Equal(64, Run(new[] { "--prepare" }).Code);
        Assert.Equal(64, Run(new[] { "--prepare", "--play", "--data", Data }).Code);
        // A data folder taken from RECOMPLAUNCHER_DATA still needs a ROM.
        Result noRom = Run(new[] { "--prepare" }, dataVariable: Data);
        Assert.Equal(64, noRom.Code);
        Assert.Contains("The complete retail L8 ROM ZIP was not selected.", noRom.Error);

        string notZip = Path.Combine(temp, "not.zip");
        File.WriteAllText(notZip, "not a zip");
        // A ROM given with --game that is not a ZIP gives 65 and records no build, so the
        // following play finds nothing and gives 66.
        Assert.Equal(65, Run(new[] { "--prepare", "--data", Data, "--game", notZip }).Code);
        Assert.False(File.Exists(Path.Combine(DataState, "player.json")));
        Assert.Equal(66, Run(new[] { "--play", "--data", Data }).Code);

        // An exception: 65 in prepare mode, else 67.
        Assert.Equal(65, Run(new[] { "--prepare", "--data", notZip }).Code);
        Assert.Equal(67, Run(new[] { "--play", "--data", notZip }).Code);

        Assert.Equal(0, Run(new[] { "--prepare", "--data", Data, "--rom", Rom("rom.zip", "a.bin") }).Code);
        // Changing the kept ROM after the build makes play refuse it with 66.
        File.WriteAllText(KeptRom(DataState), "changed after the build");
        Result changed = Run(new[] { "--play", "--data", Data });
        Assert.Equal(66, changed.Code);
        Assert.Contains("missing or incomplete", changed.Error);
    }

    [Fact]
    public void ConsoleKitChangeRebuildsFromTheKeptRom()
    {
        // A plain folder is accepted as the ROM, and its single file counts as one member.
        string folder = Path.Combine(temp, "rom-folder");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.bin"), "a");
        Assert.Equal(0, Run(new[] { "--prepare", "--data", Data, "--rom", folder }).Code);
        string first = Generation(DataState);

        // A kit hash that differs from the current kit makes play rebuild into a new generation
        // before playing.
        Record(DataState, "kit", "0123abcd");
        Result played = Run(new[] { "--play", "--data", Data });
        Assert.Equal(0, played.Code);
        string second = Generation(DataState);
        Assert.NotEqual(first, second);
        AssertPlayed(played, KeptRom(DataState), 1, Data, "--data=" + Data);

        // Prepare without a ROM rebuilds from the kept ROM, and each rebuild produces another
        // generation.
        Result prepared = Run(new[] { "--prepare", "--data", Data });
        Assert.Equal(0, prepared.Code);
        Assert.Contains("progress 1.0", prepared.Output);
        Assert.NotEqual(second, Generation(DataState));

        // A failed rebuild starts the previous build with a message, and the player's exit code comes back.
        string kept = KeptRom(DataState);
        File.WriteAllText(kept, "not a zip");
        // Matching the rom hash to the new content gets past the 66 check shown earlier, so the
        // failure comes from reading the ROM during the rebuild.
        Record(DataState, "rom", Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(kept))));
        Record(DataState, "kit", "0123abcd");
        Result previous = Run(new[] { "--play", "--data", Data });
        Assert.Equal(1, previous.Code);
        Assert.Contains("starting the previous build", previous.Error);
        Assert.Contains("can't read the ROM " + kept, previous.Error);
    }

    [Fact]
    public void InteractiveRomArgumentBuildsInstallsAndPlays()
    {
        // A ROM path as the only argument in interactive mode builds, installs a copy of the
        // executable under Programs, and plays with an empty data value.
        Result built = Run(new[] { Rom("rom.zip", "a.bin", "b.bin", "c.bin") }, console: false);
        Assert.Equal(0, built.Code);
        AssertPlayed(built, KeptRom(UserState), 3, "");
        Assert.Equal(File.ReadAllBytes(Path.Combine(BuiltFolder, "SmashTV.exe")),
            File.ReadAllBytes(Path.Combine(UserRoot, "Programs", "SmashTV", "SmashTV.exe")));
        // In interactive mode the setup log is written in the state folder rather than under logs.
        Assert.Contains("progress", File.ReadAllText(Path.Combine(UserState, "setup.log")));

        string generation = Generation(UserState);
        // Running again without arguments keeps the same generation, so nothing is rebuilt.
        Result again = Run(new string[0], console: false);
        Assert.Equal(0, again.Code);
        Assert.Equal(generation, Generation(UserState));
        AssertPlayed(again, KeptRom(UserState), 3, "");
    }

    [Fact]
    public void InteractiveKitChangeRebuildsFromTheKeptRom()
    {
        Assert.Equal(0, Run(new[] { Rom("rom.zip", "a.bin") }, console: false).Code);
        string generation = Generation(UserState);
        Record(UserState, "kit", "0123abcd");

        Result updated = Run(new string[0], console: false);
        Assert.Equal(0, updated.Code);
        Assert.NotEqual(generation, Generation(UserState));
        AssertPlayed(updated, KeptRom(UserState), 1, "");
    }

    [Fact]
    public void PortableImportsThePerUserRomAndSaves()
    {
        // The per-user build, saves, keys and leaderboard id set up here are the sources the
        // portable run imports from.
        Assert.Equal(0, Run(new[] { Rom("rom.zip", "a.bin", "b.bin") }, console: false).Code);
        string saves = Path.Combine(UserRoot, "SmashTV");
        File.WriteAllText(Path.Combine(saves, "cmos-l8.bin"), "cmos");
        File.WriteAllText(Path.Combine(saves, "room-scores-2.bin"), "scores");
        File.WriteAllText(Path.Combine(saves, "keys.cfg"), "per-user keys");
        Directory.CreateDirectory(Path.Combine(UserRoot, "RecompLeaderboard"));
        File.WriteAllText(Path.Combine(UserRoot, "RecompLeaderboard", "install-id.txt"), "id-42");

        string folder = Path.Combine(temp, "portable");
        string data = Path.Combine(folder, "data");
        Directory.CreateDirectory(data);
        // The executable, its config and libkernel32.so are copied into a fresh folder whose data
        // subfolder already holds its own keys.cfg.
        foreach (string file in new[] { "SmashTV.exe", "SmashTV.exe.config", "libkernel32.so" })
            File.Copy(Path.Combine(BuiltFolder, file), Path.Combine(folder, file));
        File.WriteAllText(Path.Combine(data, "keys.cfg"), "portable keys");

        // The portable run writes portable.txt and imports the ROM, the CMOS and score files, and
        // the leaderboard id into its data folder. The keys.cfg already in that folder is kept.
        Result played = Run(new[] { "--portable" }, console: false, exe: Path.Combine(folder, "SmashTV.exe"));
        Assert.Equal(0, played.Code);
        Assert.True(File.Exists(Path.Combine(folder, "portable.txt")));
        string state = Path.Combine(data, "native-player");
        AssertPlayed(played, KeptRom(state), 2, data, "--data=" + data, "--portable");
        Assert.Equal("cmos", File.ReadAllText(Path.Combine(data, "cmos-l8.bin")));
        Assert.Equal("scores", File.ReadAllText(Path.Combine(data, "room-scores-2.bin")));
        Assert.Equal("portable keys", File.ReadAllText(Path.Combine(data, "keys.cfg")));
        Assert.Equal("id-42", File.ReadAllText(Path.Combine(data, "leaderboard", "install-id.txt")));
    }
}
